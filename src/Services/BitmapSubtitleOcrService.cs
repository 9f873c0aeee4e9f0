using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Turns a picture-based (PGS) subtitle track into an .srt by reading it with OCR.
///
/// The track stays multiplexed in the movie, so it is first copied out, bit for bit
/// (<c>-map 0:N -c:s copy</c>), into a <c>.sup</c> file. Its pictures are then rendered as images,
/// read by the OCR engine, optionally proofread, and written out with the cue timings.
/// </summary>
public sealed class BitmapSubtitleOcrService
{
    private const int UpscaleMax = 4;
    private const string DefaultLanguageKey = "Ocr:DefaultLanguage";

    private readonly ILogger _logger;
    private readonly ISubtitleOcrEngine _ocr;
    private readonly string _defaultLanguage;
    private readonly OcrTextProofreader? _proofreader;
    private readonly int _upscale;

    public BitmapSubtitleOcrService(
        ILogger logger,
        ISubtitleOcrEngine ocr,
        string defaultLanguage,
        int upscaleFactor = 2,
        OcrTextProofreader? proofreader = null)
    {
        _logger = logger;
        _ocr = ocr;
        _defaultLanguage = defaultLanguage;
        _proofreader = proofreader;
        // The configured value is clamped here, once; the engine may then adjust it to its
        // own constraints.
        _upscale = _ocr.Upscale(ClampUpscale(_logger, upscaleFactor));
    }

    // The upscale is kept within 1-4; a value outside that range is replaced, with a warning.
    private static int ClampUpscale(ILogger logger, int configured)
    {
        var clamped = Math.Clamp(configured, 1, UpscaleMax);
        if (clamped != configured)
            logger.LogWarning(
                "\"Ocr:UpscaleFactor\" is {Configured}, outside the usable range 1-{Max}; using {Used} instead.",
                configured, UpscaleMax, clamped);
        return clamped;
    }

    private static string FfmpegExe => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>
    /// Reads a bitmap subtitle stream and writes it as an .srt. Returns <c>false</c> when nothing
    /// was recognised: the caller is then told loudly rather than finding an empty file later.
    /// </summary>
    public async Task<bool> ExtractToSrtAsync(
        string videoPath, SubtitleStreamInfo stream, string outputSrtPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var language = ResolveLanguage(stream);

        // A fresh directory per call, named from a new GUID, keeps concurrent extractions from
        // sharing or overwriting each other's files.
        var workDir = Path.Combine(Path.GetTempPath(), $"aisrt-ocr-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDir);

        try
        {
            // Checked before the stream is copied out, so a missing dependency is reported
            // before any work is done.
            await _ocr.EnsureAvailableAsync(language, ct);

            var trackPath = await ExtractSupAsync(videoPath, stream.StreamIndex, workDir, ct);

            var timings = new List<(long Start, long End)>();
            var imagePaths = new List<string>();

            foreach (var cue in PgsSubtitleParser.Parse(trackPath, _logger))
            {
                ct.ThrowIfCancellationRequested();

                // The file number is one more than the count of pictures already rendered, so
                // images are named cue_00001, cue_00002, ... in cue order, and the extension
                // follows the format the engine reads.
                var imagePath = Path.Combine(workDir,
                    $"cue_{imagePaths.Count + 1:00000}.{(_ocr.UsesPng ? "png" : "pgm")}");
                if (_ocr.UsesPng)
                    SubtitleImageWriter.WritePng(cue, imagePath, _upscale, ct);
                else
                    SubtitleImageWriter.WritePgm(cue, imagePath, _upscale, ct);

                // Timings and image paths are appended together, so index i of both lists always
                // refers to the same cue; the OCR texts are later paired with them by that index.
                timings.Add((cue.StartMs, cue.EndMs));
                imagePaths.Add(imagePath);

                // Progress is logged every fiftieth picture only, so a long track does not flood
                // the log.
                if (imagePaths.Count % 50 == 0)
                    _logger.LogInformation("Rendered {Count} subtitle image(s)...", imagePaths.Count);
            }

            // A bitmap track whose every picture failed to decode leaves nothing to read: say so
            // explicitly, instead of handing the OCR an empty file list and failing obscurely later.
            if (imagePaths.Count == 0)
            {
                _logger.LogError(
                    "No subtitle image could be decoded from stream {Index} of {File}: nothing to read.",
                    stream.StreamIndex, Path.GetFileName(videoPath));
                return false;
            }

            // Every picture is handed over in one call; the returned list is expected to hold one
            // text per picture, in the same order.
            var texts = await _ocr.RecognizeAsync(imagePaths, language, ct);

            // A result that does not match the number of pictures cannot be attributed cue by
            // cue: writing it anyway would give good text to the wrong subtitle with no warning.
            if (texts.Count != imagePaths.Count)
            {
                throw new InvalidOperationException(
                    $"OCR returned {texts.Count} text(s) for {imagePaths.Count} subtitle image(s): " +
                    "the pairing between a text and its subtitle cannot be trusted.");
            }

            // Proofreading is skipped when no proofreader was given, or when the engine reports
            // that its output gains nothing from it.
            if (_proofreader is not null && _ocr.BenefitsFromProofreading)
            {
                // Falls back to the bare two-letter code when no display name is known for it.
                var languageName = LanguageHelper.GetLanguageName(language.Iso1) ?? language.Iso1;

                var proofread = await _proofreader.ProofreadAsync(texts, languageName, ct);

                // Applied only when the pairing is intact: a proofreading that drops or adds a
                // text must not shift the subtitle of every cue that follows it.
                if (proofread.Count == texts.Count)
                {
                    texts = proofread;
                }
                else
                {
                    _logger.LogWarning(
                        "OCR proofreading returned {Returned} text(s) for {Expected} subtitle(s): the text is kept exactly as the OCR read it.",
                        proofread.Count, texts.Count);
                }
            }

            // Empty texts are dropped here, so the block count can be lower than the picture
            // count; the difference is what is reported as unreadable images.
            var blocks = BuildBlocks(timings, texts);

            if (blocks.Count == 0)
            {
                _logger.LogError(
                    "{Engine} read no text at all from the {Count} image(s) of stream {Index}, in '{Language}': no .srt was written.",
                    _ocr.Name, imagePaths.Count, stream.StreamIndex, language.Iso1);
                return false;
            }

            await SrtWriter.WriteAsync(outputSrtPath, blocks, ct);

            _logger.LogInformation(
                "OCR complete: {Written} subtitle(s) written, {Skipped} unreadable image(s) left out.",
                blocks.Count, imagePaths.Count - blocks.Count);

            return true;
        }
        finally
        {
            // Runs on success, on a false return and on an exception alike, so the extracted track
            // and rendered images do not remain in the temp folder.
            OcrWorkDirectory.TryDelete(workDir, _logger);
        }
    }

    /// <summary>
    /// One block per recognised cue, numbered without gaps. A cue whose text is empty is left
    /// out of the .srt, with a warning.
    /// </summary>
    private List<SubtitleBlock> BuildBlocks(
        List<(long Start, long End)> timings,
        IReadOnlyList<string> texts)
    {
        var blocks = new List<SubtitleBlock>(timings.Count);

        for (var i = 0; i < timings.Count; i++)
        {
            // Line breaks split the text into subtitle lines; trimming and dropping empty entries
            // means a text made only of whitespace or blank lines counts as empty.
            var lines = texts[i].Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var time = SrtWriter.FormatTimestamp(TimeSpan.FromMilliseconds(timings[i].Start));

            if (lines.Length == 0)
            {
                _logger.LogWarning("No text recognised in the subtitle shown at {Start}; it is left out of the .srt.", time);
            }
            else
            {
                blocks.Add(new SubtitleBlock
                {
                    Index = blocks.Count + 1,
                    Time = time + " --> " + SrtWriter.FormatTimestamp(TimeSpan.FromMilliseconds(timings[i].End)),
                    TextLines = lines.ToList()
                });
            }
        }

        return blocks;
    }

    /// <summary>
    /// The track's declared language wins when it maps to an OCR language, or when the engine
    /// accepts any language and the code is a supported one. Otherwise the configured default
    /// language is used instead, and that is logged; when the engine needs a mapped language and
    /// the configured one has none either, the operation fails with an explanation.
    /// </summary>
    private OcrLanguage ResolveLanguage(SubtitleStreamInfo stream)
    {
        // The declared code is trimmed before the lookup, so surrounding whitespace in the
        // stream's metadata does not prevent a match.
        var declared = stream.LanguageCode.Trim();
        var declaredOcrCode = Iso639Helper.ToTesseractCode(declared);

        if (declaredOcrCode is not null || (_ocr.AcceptsAnyLanguage && LanguageHelper.IsSupported(declared)))
            return new OcrLanguage(declared, declaredOcrCode);

        var configured = _defaultLanguage?.Trim() ?? string.Empty;
        var configuredOcrCode = Iso639Helper.ToTesseractCode(configured);

        // An engine that understands any language uses an unmapped configured code as-is
        // rather than failing.
        if (_ocr.AcceptsAnyLanguage)
        {
            // An unsupported configured code is replaced by "und" rather than passed on unchecked.
            var used = LanguageHelper.IsSupported(configured) ? configured : "und";
            _logger.LogWarning(
                "Stream {Index} declares the language '{Track}': reading it as '{Language}'.",
                stream.StreamIndex, stream.LanguageCode, used);
            // The OCR code may be null here; an engine that accepts any language is expected to
            // work from the first value.
            return new OcrLanguage(used, configuredOcrCode);
        }

        if (configuredOcrCode is null)
        {
            var why = configured.Length == 0
                ? $"\"{DefaultLanguageKey}\" is not set"
                : $"\"{DefaultLanguageKey}\" is set to '{configured}', which is no better known";

            throw new InvalidOperationException(
                $"Stream {stream.StreamIndex} declares the language '{stream.LanguageCode}', which AiSrt cannot map to " +
                $"an OCR language, and {why}. " +
                $"Set \"{DefaultLanguageKey}\" in appsettings.json to the two-letter code of the language the track is " +
                "written in (\"en\", \"fr\", ...), or read it with a vision model (\"Ocr:Engine\": \"vision\").");
        }

        // Reached only when the configured default maps to an OCR code while the declared one does
        // not.
        _logger.LogWarning(
            "Stream {Index} declares the language '{Track}': reading it as '{Language}', from \"{Key}\".",
            stream.StreamIndex, stream.LanguageCode, configuredOcrCode, DefaultLanguageKey);

        return new OcrLanguage(configured, configuredOcrCode);
    }

    /// <returns>The path of the extracted <c>.sup</c> track.</returns>
    private async Task<string> ExtractSupAsync(
        string videoPath, int streamIndex, string workDir, CancellationToken ct)
    {
        var ffmpeg = ToolLocator.Find(FfmpegExe)
            ?? throw new InvalidOperationException($"{FfmpegExe} not found. Run the operation again to download it.");

        var supPath = Path.Combine(workDir, "track.sup");
        // -y overwrites without prompting, so ffmpeg never waits for input; "0:N" selects the
        // stream by its absolute index in the first input, not by its position among the subtitle
        // streams.
        var args = $"-y -i \"{videoPath}\" -map 0:{streamIndex} -c:s copy -f sup \"{supPath}\"";

        _logger.LogInformation(
            "Copying the bitmap subtitle stream {Index} out of {File}...",
            streamIndex, Path.GetFileName(videoPath));

        // The subtitle stream is copied bit for bit, with the sup muxer named explicitly.
        var (_, stdErr, exitCode) = await ProcessRunner.RunAsync(ffmpeg, args, ct);

        if (exitCode != 0)
        {
            LogFfmpegErrors(stdErr);
            throw new InvalidOperationException(
                $"ffmpeg could not copy the bitmap subtitle stream {streamIndex} out of {Path.GetFileName(videoPath)} (exit code {exitCode}).");
        }

        // A zero exit code alone is not trusted: a missing or empty output file is treated as a
        // failure too, and ffmpeg's messages are logged to explain it.
        if (!File.Exists(supPath) || new FileInfo(supPath).Length == 0)
        {
            LogFfmpegErrors(stdErr);
            throw new InvalidOperationException(
                $"The copy of stream {streamIndex} of {Path.GetFileName(videoPath)} produced an empty subtitle track.");
        }

        return supPath;
    }

    private void LogFfmpegErrors(string stdErr)
    {
        // Each non-empty line of ffmpeg's error output becomes its own log entry.
        foreach (var line in stdErr.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            _logger.LogError("  ffmpeg: {Line}", line);
    }
}
