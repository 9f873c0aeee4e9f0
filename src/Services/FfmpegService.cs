/*
 * Wraps the ffmpeg and ffprobe command-line tools to list, extract, convert and mux subtitle
 * tracks of video files, and downloads both tools when they cannot be found. Each public operation
 * first calls EnsureFfmpegAvailableAsync. Most then use ProbeSubtitleStreamsAsync, which turns
 * ffprobe's JSON into SubtitleStreamInfo records classed as text, OCR or skip. Extraction picks
 * its streams from an explicit selection or a stdin prompt, names all output files up front, then
 * runs ffmpeg for text streams or hands bitmap streams to the optional OCR service. Every path
 * passed to an external program goes through QuoteArgument, and ffmpeg's stderr is logged line by
 * line on failure.
 */
using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace AiSrt.Services;

public class FfmpegService
{
    private readonly ILogger _logger;
    private readonly string _downloadUrl;
    /// <summary>
    /// Optional; when it is null, any stream classed as Ocr fails in ExtractByOcrAsync and is
    /// counted as a failed extraction rather than stopping the batch.
    /// </summary>
    private readonly BitmapSubtitleOcrService? _ocr;
    /// <summary>
    /// Target folder for the downloaded archive, the temporary tar extraction folder and the
    /// extracted ffmpeg/ffprobe executables.
    /// </summary>
    private readonly string _appDirectory;

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    /// <summary>
    /// Windows needs the .exe suffix both for the tool lookup and for matching entries inside the
    /// downloaded archive.
    /// </summary>
    private static string FfmpegExe => IsWindows ? "ffmpeg.exe" : "ffmpeg";
    private static string FfprobeExe => IsWindows ? "ffprobe.exe" : "ffprobe";

    public FfmpegService(ILogger logger, string downloadUrl, BitmapSubtitleOcrService? ocr = null)
    {
        _logger = logger;
        _downloadUrl = downloadUrl;
        _ocr = ocr;
        _appDirectory = AppContext.BaseDirectory;
    }

    /// <summary>
    /// Extracts subtitle streams from a video file. When <paramref name="selection"/> is null and
    /// there are several extractable streams, asks which one to extract on stdin (issue #1):
    /// the user can choose one by index or extract them all.
    /// </summary>
    public async Task<List<ExtractedSubtitle>> ExtractSubtitlesAsync(string videoPath, StreamSelection? selection, CancellationToken ct)
    {
        await EnsureFfmpegAvailableAsync(ct);

        var allStreams = await ProbeSubtitleStreamsAsync(videoPath, ct);
        if (allStreams.Count == 0)
        {
            // An explicit index on a file with no subtitle streams is an error, while a plain run
            // only warns and returns an empty list.
            if (selection is { Index: { } wanted })
                throw new InvalidOperationException($"--stream {wanted} cannot be extracted: {Path.GetFileName(videoPath)} has no subtitle stream at all.");

            _logger.LogWarning("No subtitle streams found in {File}", Path.GetFileName(videoPath));
            return new List<ExtractedSubtitle>();
        }

        // Streams classed None stay in allStreams so the table and the error messages can still
        // show them.
        var extractable = allStreams.Where(s => s.Extraction != SubtitleExtraction.None).ToList();
        var skippedBitmap = allStreams.Count - extractable.Count;

        DisplayStreamsTable(allStreams);

        if (skippedBitmap > 0)
            _logger.LogWarning("{Count} bitmap subtitle stream(s) cannot be extracted to .srt", skippedBitmap);

        // An explicit selection always wins. With no selection and nothing extractable the prompt
        // is skipped, and otherwise the user is asked on stdin.
        var streamsToExtract = selection is { } chosen
            ? ResolveRequestedStream(chosen, extractable, allStreams)
            : extractable.Count == 0
                ? new List<SubtitleStreamInfo>()
                : PromptStreamSelection(extractable);

        // Checked after the prompt, which can block for a long time, so a cancel given while
        // waiting for input stops before any ffmpeg run.
        ct.ThrowIfCancellationRequested();

        if (streamsToExtract.Count == 0)
        {
            if (extractable.Count == 0)
                _logger.LogWarning("No extractable subtitle stream in this file");
            else
                _logger.LogInformation("No streams selected, nothing to extract.");
            return new List<ExtractedSubtitle>();
        }

        return await ExtractStreamsAsync(videoPath, streamsToExtract, ct);
    }

    /// <summary>
    /// Extracts subtitle streams that the user chose interactively from the full list of video
    /// files (issue #2).
    /// </summary>
    public async Task<List<ExtractedSubtitle>> ExtractChosenStreamsAsync(string videoPath, List<SubtitleStreamInfo> streams, CancellationToken ct)
    {
        await EnsureFfmpegAvailableAsync(ct);
        return await ExtractStreamsAsync(videoPath, streams, ct);
    }

    /// <summary>
    /// Muxes the given subtitles into a copy of the video, mapped after every existing stream
    /// with an explicit language and a descriptive title (issue #6). The video file itself is
    /// never modified and no video or audio reencoding happens.
    /// </summary>
    public async Task<string> MuxSubtitlesAsync(string videoPath, IReadOnlyList<(string SrtPath, string LanguageCode)> subtitles, CancellationToken ct)
    {
        await EnsureFfmpegAvailableAsync(ct);

        // Picks the output container and the subtitle codec it needs: MP4-family files get
        // mov_text and WebM gets webvtt, since those containers don't take .srt as is, while MKV
        // and any other extension produce an .mkv that can keep the .srt streams copied.
        var container = Path.GetExtension(videoPath).ToLowerInvariant() switch
        {
            ".mkv"        => (Extension: ".mkv", SubtitleCodec: (string?)null),
            ".mp4" or ".m4v" or ".mov" => (Extension: Path.GetExtension(videoPath).ToLowerInvariant(), SubtitleCodec: "mov_text"),
            ".webm"       => (Extension: ".webm", SubtitleCodec: "webvtt"),
            _             => (Extension: ".mkv", SubtitleCodec: (string?)null),
        };
        var directory = Path.GetDirectoryName(Path.GetFullPath(videoPath))!;
        // The result is "{name}.aisrt{ext}" next to the source, so the source is never the target.
        // A previous result with the same name is replaced by the move at the end.
        var outputPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(videoPath) + ".aisrt" + container.Extension);
        // ffmpeg writes to this temporary name first, so the final output name only ever appears
        // once ffmpeg has succeeded.
        var temporaryPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(videoPath) + ".aisrt.tmp" + container.Extension);

        // The new tracks come after the existing subtitle streams, so their subtitle-relative
        // output indexes start at this count.
        var existingSubtitleCount = (await ProbeSubtitleStreamsAsync(videoPath, ct)).Count;

        var arguments = new StringBuilder();
        arguments.Append("-y -i " + QuoteArgument(videoPath));
        foreach (var (srtPath, _) in subtitles)
            arguments.Append($" -i {QuoteArgument(srtPath)}");

        // "-map 0" keeps every stream of the source, and each "-map N:0" adds the first stream of
        // the N-th .srt input, where input 0 is the video.
        arguments.Append(" -map 0");
        for (var index = 0; index < subtitles.Count; index++)
            arguments.Append($" -map {index + 1}:0");

        // "-c copy" keeps video and audio as they are. The later "-c:s" overrides only the
        // subtitle codec, which converts the copied existing subtitle streams as well as the new
        // ones.
        arguments.Append(" -c copy");
        if (container.SubtitleCodec != null)
            arguments.Append($" -c:s {container.SubtitleCodec}");

        for (var index = 0; index < subtitles.Count; index++)
        {
            // Example: a video with 2 subtitle streams and one added .srt gives s:s:2 for the new
            // track, leaving the existing tracks' metadata alone.
            var streamInFile = existingSubtitleCount + index;
            var languageCode = subtitles[index].LanguageCode;
            // Double quotes are swapped for apostrophes because the title is wrapped in double
            // quotes inside the argument string.
            var languageName = (LanguageHelper.GetLanguageName(languageCode) ?? languageCode).Replace("\"", "'");
            arguments.Append($" -metadata:s:s:{streamInFile} language={Iso639Helper.ToIso639_2(languageCode)}");
            arguments.Append($" -metadata:s:s:{streamInFile} title=\"{languageName} (AiSrt)\"");
        }

        arguments.Append($" {QuoteArgument(temporaryPath)}");

        _logger.LogInformation("Adding {Count} subtitle track(s) to a copy of {File}...",
            subtitles.Count, Path.GetFileName(videoPath));

        var (_, stdErr, exitCode) = await ProcessRunner.RunAsync(RequireTool(FfmpegExe), arguments.ToString(), ct);

        // A zero exit code without the temporary file is treated as a failure too, and any partial
        // temporary file is removed before throwing.
        if (exitCode != 0 || !File.Exists(temporaryPath))
        {
            LogFfmpegErrors(stdErr);
            TryDeleteQuietly(temporaryPath);
            throw new InvalidOperationException($"ffmpeg could not add the subtitles to {Path.GetFileName(videoPath)} (exit code {exitCode}).");
        }

        File.Move(temporaryPath, outputPath, overwrite: true);
        _logger.LogInformation("Video with the new subtitle track(s): {File}", Path.GetFileName(outputPath));
        return outputPath;
    }

    private static void TryDeleteQuietly(string path)
    {
        // Only I/O and permission errors are swallowed, so cleanup never hides the ffmpeg error
        // that follows.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public async Task ListSubtitleStreamsAsync(string videoPath, CancellationToken ct)
    {
        await EnsureFfmpegAvailableAsync(ct);

        var streams = await ProbeSubtitleStreamsAsync(videoPath, ct);

        if (streams.Count == 0)
        {
            _logger.LogWarning("No subtitle streams found in {File}", Path.GetFileName(videoPath));
            return;
        }

        DisplayStreamsTable(streams);
        // Counts every stream not classed None, so OCR streams count as extractable here.
        var extractableCount = streams.Count(s => s.Extraction != SubtitleExtraction.None);
        Console.WriteLine($"  {extractableCount} extractable, {streams.Count - extractableCount} not extractable");
        Console.WriteLine();
    }

    public async Task EnsureFfmpegAvailableAsync(CancellationToken ct)
    {
        var existingFfmpeg = ToolLocator.Find(FfmpegExe);
        var existingFfprobe = ToolLocator.Find(FfprobeExe);

        if (existingFfmpeg != null && existingFfprobe != null)
        {
            _logger.LogInformation("ffmpeg and ffprobe found: {Dir}", Path.GetDirectoryName(existingFfmpeg));
            return;
        }

        // When both tools are missing, ffmpeg is the one named in the message.
        var missingTool = existingFfmpeg == null ? FfmpegExe : FfprobeExe;

        // With no URL for this platform the only way forward is a manual install, so the hint
        // depends on the OS.
        if (string.IsNullOrEmpty(_downloadUrl))
        {
            var hint = IsWindows
                ? "Set \"Ffmpeg:DownloadUrlWindows\" in appsettings.json."
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "Install via 'brew install ffmpeg' or set \"Ffmpeg:DownloadUrlMac\" in appsettings.json."
                    : "Install via 'sudo apt install ffmpeg' or set \"Ffmpeg:DownloadUrlLinux\" in appsettings.json.";
            throw new InvalidOperationException(missingTool + " not found and no download URL configured for this platform. " + hint);
        }

        _logger.LogInformation("{Tool} not found, downloading from configured URL...", missingTool);
        await DownloadFfmpegAsync(ct);

        // The lookup runs again because extraction only logs a warning for a missing tool, so an
        // archive without both tools fails here rather than at the first ffmpeg run.
        if (ToolLocator.Find(FfmpegExe) == null || ToolLocator.Find(FfprobeExe) == null)
            throw new InvalidOperationException(FfmpegExe + " or " + FfprobeExe + " not found in the downloaded archive. The download URL may be incorrect or the archive structure has changed.");
    }

    /// <summary>
    /// Converts a text subtitle file (e.g. .ass) to .srt with ffmpeg, preserving all cue text.
    /// Returns the path of the created .srt file, next to the source.
    /// </summary>
    public async Task<string> ConvertToSrtAsync(string subtitlePath, CancellationToken ct)
    {
        await EnsureFfmpegAvailableAsync(ct);

        var directory = Path.GetDirectoryName(Path.GetFullPath(subtitlePath))!;
        var name = Path.GetFileNameWithoutExtension(subtitlePath);
        var outputPath = Path.Combine(directory, name + ".srt");

        // An existing .srt is never overwritten here. If it exists, "{name}.converted.srt" is
        // used, and because of "-y" that name is overwritten if it is already there.
        if (File.Exists(outputPath))
            outputPath = Path.Combine(directory, name + ".converted.srt");

        _logger.LogInformation("Converting {Input} to {Output} with ffmpeg...", Path.GetFileName(subtitlePath), Path.GetFileName(outputPath));

        var ffmpegPath = RequireTool(FfmpegExe);
        // "-c:s text" writes each cue's plain text into the .srt container chosen from the output
        // extension.
        var arguments = $"-y -i {QuoteArgument(subtitlePath)} -c:s text {QuoteArgument(outputPath)}";
        var (_, stdErr, exitCode) = await ProcessRunner.RunAsync(ffmpegPath, arguments, ct);

        if (exitCode != 0)
        {
            LogFfmpegErrors(stdErr);
            throw new InvalidOperationException(
                $"ffmpeg could not convert {Path.GetFileName(subtitlePath)} to .srt (exit code {exitCode}).");
        }

        // ffmpeg can exit with 0 yet write nothing, for example when the input has no cues, so an
        // empty file is also a failure.
        if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            throw new InvalidOperationException($"The conversion of {Path.GetFileName(subtitlePath)} produced an empty .srt file.");

        _logger.LogInformation("Converted to {Output}", Path.GetFileName(outputPath));
        return outputPath;
    }

    /// <summary>Returns the absolute path of the given tool, or fails saying how to get it.</summary>
    private static string RequireTool(string executableName) =>
        ToolLocator.Find(executableName)
        ?? throw new InvalidOperationException(executableName + " not found. Run the operation again to download it.");

    /// <summary>Quotes a value as a single command-line argument, escaping quotes and backslashes.</summary>
    private static string QuoteArgument(string value)
    {
        // Follows the Windows command-line parsing rules: a run of backslashes is literal unless a
        // double quote follows it. Example: `a\"b` becomes `"a\\\"b"`, that is 1 backslash doubled
        // plus 1 to escape the quote, and `C:\x` stays `"C:\x"`.
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                // Backslashes are held back until the next character shows whether they sit before
                // a quote.
                backslashes++;
                continue;
            }

            if (character == '"')
                builder.Append('\\', backslashes * 2 + 1);
            else
                builder.Append('\\', backslashes);
            builder.Append(character);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they don't escape the closing quote. Example:
        // `C:\dir\` becomes `"C:\dir\\"`.
        builder.Append('\\', backslashes * 2);
        return builder.Append('"').ToString();
    }

    private async Task DownloadFfmpegAsync(CancellationToken ct)
    {
        // The archive type comes only from the URL suffix: ".tar.xz" goes to tar and anything else
        // is opened as a zip.
        var isTarXz = _downloadUrl.EndsWith(".tar.xz", StringComparison.OrdinalIgnoreCase);
        var archiveExtension = isTarXz ? ".tar.xz" : ".zip";
        var tempArchivePath = Path.Combine(_appDirectory, "ffmpeg-download" + archiveExtension);
        try
        {
            using var httpClient = new HttpClient();
            // Ten minutes allows for a large archive on a slow link, far beyond HttpClient's
            // default timeout.
            httpClient.Timeout = TimeSpan.FromMinutes(10);

            _logger.LogInformation("Downloading ffmpeg from {Url}...", _downloadUrl);
            await using var responseStream = await httpClient.GetStreamAsync(_downloadUrl, ct);
            // The inner using block closes the file before extraction so the archive can be opened
            // again for reading.
            await using (var fileStream = File.Create(tempArchivePath))
            {
                await responseStream.CopyToAsync(fileStream, ct);
                await fileStream.FlushAsync(ct);
            }

            _logger.LogInformation("Download complete, extracting {Ffmpeg} and {Ffprobe}...", FfmpegExe, FfprobeExe);

            if (isTarXz)
                await ExtractFromTarXzAsync(tempArchivePath, ct);
            else
                ExtractFromZip(tempArchivePath);

            // Files extracted from a zip or copied out of the tar folder get no execute bit here,
            // so chmod runs on non-Windows systems.
            if (!IsWindows)
            {
                await SetExecutePermissionAsync(Path.Combine(_appDirectory, FfmpegExe), ct);
                await SetExecutePermissionAsync(Path.Combine(_appDirectory, FfprobeExe), ct);
            }
        }
        finally
        {
            // The archive is removed whether or not the download and extraction succeeded. A
            // failed delete is ignored so it can't hide the original exception.
            if (File.Exists(tempArchivePath))
            {
                try { File.Delete(tempArchivePath); } catch { }
            }
        }
    }

    private void ExtractFromZip(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var ffmpegExtracted = false;
        var ffprobeExtracted = false;
        foreach (var entry in archive.Entries)
        {
            // Only the entry's file name is compared, so the executables can sit in any folder
            // inside the archive.
            var fileName = Path.GetFileName(entry.FullName);
            // The flags keep the first matching entry, so a later entry with the same name can't
            // overwrite it.
            if (fileName.Equals(FfmpegExe, StringComparison.OrdinalIgnoreCase) && !ffmpegExtracted)
            {
                entry.ExtractToFile(Path.Combine(_appDirectory, FfmpegExe), overwrite: true);
                ffmpegExtracted = true;
                _logger.LogInformation("Extracted {File}", FfmpegExe);
            }
            else if (fileName.Equals(FfprobeExe, StringComparison.OrdinalIgnoreCase) && !ffprobeExtracted)
            {
                entry.ExtractToFile(Path.Combine(_appDirectory, FfprobeExe), overwrite: true);
                ffprobeExtracted = true;
                _logger.LogInformation("Extracted {File}", FfprobeExe);
            }

            // Stops scanning once both tools are out, which saves walking the rest of a large
            // archive.
            if (ffmpegExtracted && ffprobeExtracted)
                break;
        }

        // Only a warning: EnsureFfmpegAvailableAsync checks again and throws if a tool is still
        // missing.
        if (!ffmpegExtracted || !ffprobeExtracted)
            _logger.LogWarning("Could not find {Ffmpeg} and/or {Ffprobe} in the archive. The URL may be incorrect.", FfmpegExe, FfprobeExe);
    }

    private async Task ExtractFromTarXzAsync(string archivePath, CancellationToken ct)
    {
        var tempDir = Path.Combine(_appDirectory, "ffmpeg-extract-temp");
        Directory.CreateDirectory(tempDir);
        try
        {
            // Extraction is delegated to the system tar program, which must be on the PATH.
            var (_, tarStdErr, tarExitCode) = await ProcessRunner.RunAsync("tar", $"-xf {QuoteArgument(archivePath)} -C {QuoteArgument(tempDir)}", ct);
            if (tarExitCode != 0)
                throw new InvalidOperationException($"tar extraction failed (exit code {tarExitCode}): {tarStdErr}");

            // A recursive search, because release archives usually nest the binaries in a
            // versioned folder. The first match is used.
            var ffmpegInTemp = Directory.GetFiles(tempDir, FfmpegExe, SearchOption.AllDirectories).FirstOrDefault();
            var ffprobeInTemp = Directory.GetFiles(tempDir, FfprobeExe, SearchOption.AllDirectories).FirstOrDefault();

            if (ffmpegInTemp != null)
            {
                File.Copy(ffmpegInTemp, Path.Combine(_appDirectory, FfmpegExe), overwrite: true);
                _logger.LogInformation("Extracted {File}", FfmpegExe);
            }
            else
            {
                _logger.LogWarning("Could not find {File} in the archive", FfmpegExe);
            }

            if (ffprobeInTemp != null)
            {
                File.Copy(ffprobeInTemp, Path.Combine(_appDirectory, FfprobeExe), overwrite: true);
                _logger.LogInformation("Extracted {File}", FfprobeExe);
            }
            else
            {
                _logger.LogWarning("Could not find {File} in the archive", FfprobeExe);
            }
        }
        finally
        {
            // The temporary folder is removed even when tar fails, and a failed delete is ignored.
            if (Directory.Exists(tempDir))
            {
                try { Directory.Delete(tempDir, recursive: true); } catch { }
            }
        }
    }

    private static async Task SetExecutePermissionAsync(string filePath, CancellationToken ct)
    {
        // A tool missing from the archive is skipped here, since the warning was already logged
        // during extraction.
        if (!File.Exists(filePath)) return;
        var (_, _, exitCode) = await ProcessRunner.RunAsync("chmod", $"+x {QuoteArgument(filePath)}", ct);
        if (exitCode != 0)
            Console.Error.WriteLine("Warning: could not set execute permission on " + Path.GetFileName(filePath));
    }

    /// <summary>Displays the subtitle streams found with extraction status (text, OCR, skip).</summary>
    internal static void DisplayStreamsTable(List<SubtitleStreamInfo> streams)
    {
        Console.WriteLine();
        Console.WriteLine("=== Subtitle Streams Found ===");
        foreach (var stream in streams)
        {
            var status = stream.Extraction switch
            {
                SubtitleExtraction.Text => "extractable",
                SubtitleExtraction.Ocr  => "bitmap - OCR",
                _                       => "bitmap - skip",
            };
            // Left-aligned fixed widths (22 for the codec, 4 for the language) keep the status
            // column lined up for typical codec names.
            Console.WriteLine($"  Stream {stream.StreamIndex}: {stream.CodecName,-22} {stream.LanguageCode,-4} [{status}]");
        }
        Console.WriteLine("==============================");
        Console.WriteLine();
    }

    /// <summary>
    /// Resolves an explicit <c>--stream N</c> selection (issue #1): only extractable
    /// streams can be selected, and the request is rejected with a clear message otherwise.
    /// </summary>
    private List<SubtitleStreamInfo> ResolveRequestedStream(
        StreamSelection selection, List<SubtitleStreamInfo> extractableStreams, List<SubtitleStreamInfo> allStreams)
    {
        // A selection without an index means "all extractable streams", which may be an empty
        // list.
        if (selection is not { Index: int index })
        {
            if (extractableStreams.Count > 0)
                _logger.LogInformation("Extracting all {Count} extractable subtitle stream(s).", extractableStreams.Count);
            return extractableStreams;
        }

        var match = extractableStreams.FirstOrDefault(s => s.StreamIndex == index);
        if (match != null)
            return new List<SubtitleStreamInfo> { match };

        // Tells apart a stream that exists but cannot be extracted from an index that isn't a
        // subtitle stream at all, so the message can say which.
        var problem = allStreams.Any(s => s.StreamIndex == index)
            ? $"stream {index} is an image track AiSrt cannot read - only PGS bitmap subtitles are decoded today"
            : $"no subtitle stream with index {index} in this file";
        var available = extractableStreams.Count > 0
            ? string.Join(", ", extractableStreams.Select(s => s.StreamIndex))
            : "none";
        throw new InvalidOperationException($"--stream {index} cannot be extracted: {problem}. Extractable stream indexes: {available}.");
    }

    /// <summary>
    /// Asks which extractable subtitle stream(s) to extract, prompting directly on stdin.
    /// Falls back to extracting everything when the answer cannot be read (e.g. a closed input).
    /// </summary>
    private static List<SubtitleStreamInfo> PromptStreamSelection(List<SubtitleStreamInfo> extractableStreams)
    {
        var availableIndexes = string.Join(", ", extractableStreams.Select(s => s.StreamIndex));
        // A null from the prompt, meaning no input could be read, stays null after the
        // null-conditional Trim, and the next check handles it.
        var answer = ConsolePrompt.Prompt("Which stream to extract? (" + availableIndexes + " or ALL) [default: ALL]: ")?.Trim();

        if (answer == null)
        {
            Console.WriteLine("No answer available on stdin: extracting all streams. Use --stream to choose one.");
            return extractableStreams;
        }

        // Empty input takes the default, and "ALL" is matched case-insensitively.
        if (answer.Length == 0 || answer.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            return extractableStreams;

        // A number that is not among the extractable indexes, or any text that is not a number,
        // falls back to all streams instead of failing.
        if (int.TryParse(answer, out var selectedIndex))
        {
            var match = extractableStreams.FirstOrDefault(s => s.StreamIndex == selectedIndex);
            if (match != null)
                return new List<SubtitleStreamInfo> { match };

            Console.WriteLine($"Stream {selectedIndex} is not an extractable stream. Extracting all.");
            return extractableStreams;
        }

        Console.WriteLine("Invalid selection. Extracting all.");
        return extractableStreams;
    }

    /// <summary>
    /// Extracts the given streams to .srt files next to the video (multi-track support):
    /// text streams are copied, bitmap streams are read with OCR.
    /// </summary>
    private async Task<List<ExtractedSubtitle>> ExtractStreamsAsync(string videoPath, List<SubtitleStreamInfo> streamsToExtract, CancellationToken ct)
    {
        var videoDir = Path.GetDirectoryName(videoPath) ?? ".";
        var videoName = Path.GetFileNameWithoutExtension(videoPath);
        // Names are built for the whole batch before the loop so repeated languages get consistent
        // numbers, and outputPaths[i] belongs to streamsToExtract[i].
        var outputPaths = BuildOutputPaths(streamsToExtract, videoDir, videoName);
        var extractedSubtitles = new List<ExtractedSubtitle>();
        var failed = 0;

        for (var i = 0; i < streamsToExtract.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var stream = streamsToExtract[i];
            var outputPath = outputPaths[i];
            _logger.LogInformation("Extracting stream {Index} ({Lang}) -> {File}", stream.StreamIndex, stream.LanguageCode, Path.GetFileName(outputPath));

            // Runs before either extractor writes, so an existing file at outputPath is handed to
            // SubtitleFileNames.BackUp first.
            SubtitleFileNames.BackUp(outputPath, _logger);

            bool success;
            if (stream.Extraction == SubtitleExtraction.Ocr)
            {
                // OCR errors, including a missing OCR service, mark only this stream as failed,
                // while cancellation still propagates and stops the batch.
                try
                {
                    success = await ExtractByOcrAsync(videoPath, stream, outputPath, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError("Stream {Index} could not be read with OCR: {Message}", stream.StreamIndex, ex.Message);
                    success = false;
                }
            }
            else
            {
                // Text streams are converted by ffmpeg itself, which picks the .srt format from
                // the output extension.
                success = await ExtractSubtitleAsync(videoPath, stream.StreamIndex, outputPath, ct);
            }

            if (success)
            {
                extractedSubtitles.Add(new ExtractedSubtitle
                {
                    FilePath = outputPath,
                    LanguageCode = stream.LanguageCode,
                    StreamIndex = stream.StreamIndex,
                    FromOcr = stream.Extraction == SubtitleExtraction.Ocr,
                });
                _logger.LogInformation("Successfully extracted: {File}", Path.GetFileName(outputPath));
            }
            else
            {
                // A failed stream is counted and the loop goes on, so one bad track doesn't stop
                // the others. The returned list holds only the successes.
                failed++;
            }
        }

        Console.WriteLine();
        _logger.LogInformation("Extraction complete: {Extracted} extracted, {Failed} failed", extractedSubtitles.Count, failed);
        return extractedSubtitles;
    }

    /// <summary>
    /// Probes every subtitle stream of the video file (issue #1): index, codec, language and
    /// whether it can be copied to .srt as is (text), read with OCR (bitmap), or must be skipped.
    /// </summary>
    public async Task<List<SubtitleStreamInfo>> ProbeSubtitleStreamsAsync(string videoPath, CancellationToken ct)
    {
        var ffprobePath = RequireTool(FfprobeExe);
        // "-select_streams s" limits the output to subtitle streams, but each "index" is still the
        // stream's position in the whole file, which is what "-map 0:N" expects later.
        var arguments = "-loglevel error -select_streams s " +
                        "-show_entries stream=index,codec_name:stream_tags=language -of json " + QuoteArgument(videoPath);
        var (stdOut, stdErr, exitCode) = await ProcessRunner.RunAsync(ffprobePath, arguments, ct);

        if (exitCode != 0)
        {
            _logger.LogError("ffprobe failed (exit code {Code}): {Error}", exitCode, stdErr);
            throw new InvalidOperationException($"ffprobe failed with exit code {exitCode}");
        }

        // Empty output is read as "no subtitle streams" rather than as an error.
        if (string.IsNullOrWhiteSpace(stdOut))
            return new List<SubtitleStreamInfo>();

        var result = JsonSerializer.Deserialize(stdOut, FfprobeJsonContext.Default.FfprobeResult);
        if (result?.Streams == null || result.Streams.Count == 0)
            return new List<SubtitleStreamInfo>();

        var list = new List<SubtitleStreamInfo>();
        foreach (var subtitleStream in result.Streams)
        {
            // The language tag is normalized to a two-letter code. The helper receives null when
            // the stream has no tags.
            var langCode = Iso639Helper.ToIso639_1(subtitleStream.Tags?.Language);
            var extraction = Iso639Helper.ClassifyExtraction(subtitleStream.CodecName);
            // None together with "not a known bitmap codec" means an unrecognized codec. Such a
            // stream is still listed, but classed None so it is never extracted.
            if (extraction == SubtitleExtraction.None && !Iso639Helper.IsBitmapSubtitle(subtitleStream.CodecName))
            {
                _logger.LogWarning("Unknown subtitle codec '{Codec}' on stream {Index}, skipping", subtitleStream.CodecName, subtitleStream.Index);
            }
            list.Add(new SubtitleStreamInfo
            {
                StreamIndex = subtitleStream.Index,
                CodecName = subtitleStream.CodecName,
                LanguageCode = langCode,
                Extraction = extraction
            });
        }

        return list;
    }

    private async Task<bool> ExtractByOcrAsync(string videoPath, SubtitleStreamInfo stream, string outputPath, CancellationToken ct)
    {
        // Thrown rather than returning false so ExtractStreamsAsync can log the specific reason
        // before counting the stream as failed.
        if (_ocr == null)
        {
            throw new InvalidOperationException(
                $"Stream {stream.StreamIndex} is a bitmap subtitle ({stream.CodecName}) and can only be read with OCR, " +
                "which is not available in this run.");
        }

        return await _ocr.ExtractToSrtAsync(videoPath, stream, outputPath, ct);
    }

    private async Task<bool> ExtractSubtitleAsync(string videoPath, int streamIndex, string outputPath, CancellationToken ct)
    {
        var ffmpegPath = RequireTool(FfmpegExe);
        // "-map 0:N" uses the absolute stream index reported by ffprobe, not a subtitle-relative
        // one.
        var arguments = $"-y -i {QuoteArgument(videoPath)} -map 0:{streamIndex} {QuoteArgument(outputPath)}";
        var (_, stdErr, exitCode) = await ProcessRunner.RunAsync(ffmpegPath, arguments, ct);

        if (exitCode != 0)
        {
            _logger.LogError("ffmpeg extraction failed for stream {Stream} (exit code {Code})", streamIndex, exitCode);
            LogFfmpegErrors(stdErr);
            return false;
        }

        return true;
    }

    private void LogFfmpegErrors(string stdErr)
    {
        if (string.IsNullOrWhiteSpace(stdErr)) return;
        // Each line is trimmed, which also drops the '\r' left by Windows line endings, and blank
        // lines are skipped.
        foreach (var line in stdErr.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var l = line.Trim();
            if (l.Length > 0)
                _logger.LogError("  ffmpeg: {Line}", l);
        }
    }

    /// <summary>
    /// Builds the .srt output paths for the streams to extract: a single stream per language
    /// keeps the plain "{video}.{lang}.srt" name, repeated languages get numbered names
    /// ("{video}.{lang}.1.srt", "{video}.{lang}.2.srt").
    /// </summary>
    private static List<string> BuildOutputPaths(List<SubtitleStreamInfo> streams, string directory, string videoName)
    {
        // First pass: counts the streams per language, case-insensitively, so "en" and "EN" count
        // as the same language.
        var countsPerLanguage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in streams)
        {
            countsPerLanguage.TryGetValue(s.LanguageCode, out var existing);
            countsPerLanguage[s.LanguageCode] = existing + 1;
        }

        var nextNumberPerLanguage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        foreach (var stream in streams)
        {
            var language = stream.LanguageCode;
            // Second pass: only languages seen more than once get a running number, starting at 1
            // for each language.
            var repeated = countsPerLanguage[language] > 1;
            nextNumberPerLanguage.TryGetValue(language, out var number);
            number++;
            nextNumberPerLanguage[language] = number;

            // Example with languages en, fr, en: "video.en.1.srt", "video.fr.srt",
            // "video.en.2.srt". Each name uses the stream's own spelling of the code.
            var fileName = repeated
                ? $"{videoName}.{language}.{number}.srt"
                : videoName + "." + language + ".srt";
            paths.Add(Path.Combine(directory, fileName));
        }
        return paths;
    }
}
