using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AiSrt.Workflows;

/// <summary>
/// The commands that work on a video: extracting the subtitles embedded or rendered in the
/// container, and generating subtitles by speech recognition from its audio. Both then hand their
/// subtitle files over to the parent <see cref="TranslationSession"/> — the same code path a plain
/// subtitle file goes through, sharing its provider and its cancellation — so that these commands
/// do not depend on the source subtitle already existing.
/// </summary>
public sealed class MediaWorkflow
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly TranslationSession _session;
    private readonly MediaSettings _settings;

    public MediaWorkflow(ILogger logger, IConfiguration configuration, TranslationSession session, MediaSettings settings)
    {
        _logger = logger;
        _configuration = configuration;
        _session = session;
        _settings = settings;
    }

    public async Task<int> ListStreamsAsync(string videoPath, CancellationToken ct)
    {
        var ffmpeg = MediaTools.CreateFfmpeg(_logger, _configuration);

        try
        {
            await ffmpeg.ListSubtitleStreamsAsync(videoPath, ct);
            return 0;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Operation was cancelled.");
            return 1;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError("{Message}", ex.Message);
            return 1;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list streams");
            return 1;
        }
    }

    /// <summary>
    /// mode is <see cref="MediaMode.Extract"/>: pull what already exists inside the container. The
    /// translation step is offered afterwards, for each track it produced.
    /// </summary>
    public async Task<List<FileOutcome>> ExtractAsync(string videoPath, IReadOnlyList<string> translateTo, bool skipExisting)
    {
        var outcomes = new List<FileOutcome>();

        // A null result means extraction failed or was cancelled, and the outcome is already in
        // the list. An empty list still goes on to translation, which then has nothing to do.
        var produced = await RunExtractionAsync(videoPath, outcomes, (ffmpeg, ct) =>
            ffmpeg.ExtractSubtitlesAsync(videoPath, _settings.StreamSelection, ct));

        if (produced is null)
        {
            return outcomes;
        }

        // Translation outcomes come after the extraction ones. MuxIfAskedAsync reads the whole
        // list, and it skips the mux if any entry was cancelled.
        outcomes.AddRange(await TranslateProducedAsync(produced, translateTo, skipExisting));

        await MuxIfAskedAsync(videoPath, outcomes);

        return outcomes;
    }

    /// <summary>
    /// mode is <see cref="MediaMode.Transcribe"/>: the spoken audio becomes the subtitle.
    /// </summary>
    public async Task<List<FileOutcome>> TranscribeAsync(string videoPath, IReadOnlyList<string> translateTo, bool skipExisting)
    {
        var outcomes = new List<FileOutcome>();

        var produced = await RunTranscriptionAsync(videoPath, _settings.AudioLanguage, outcomes);
        if (produced is null)
        {
            return outcomes;
        }

        outcomes.AddRange(await TranslateProducedAsync([produced], translateTo, skipExisting));
        await MuxIfAskedAsync(videoPath, outcomes);
        return outcomes;
    }

    /// <summary>
    /// mode is <see cref="MediaMode.Auto"/>: one subtitle in each requested target language per
    /// video, reusing a track the video already carries in that language, translating from the best
    /// readable track otherwise, and transcribing the audio with whisper only when no track can serve.
    ///
    /// Unlike <see cref="ExtractAsync"/>, this is given an explicit --targets, so it never falls
    /// back to asking the user.
    /// </summary>
    public async Task<List<FileOutcome>> AutoAsync(string videoPath, IReadOnlyList<string> targets, string? explicitSource, bool skipExisting)
    {
        var outcomes = new List<FileOutcome>();

        // Before any probe: a video already done in a previous run is not re-opened.
        if (skipExisting && targets.All(t => SubtitleExists(videoPath, t)))
        {
            _logger.LogInformation("{File} already has a subtitle for {Targets}. Skipping.", Path.GetFileName(videoPath), string.Join(", ", targets));
            outcomes.Add(new FileOutcome(videoPath, "subtitles", OutcomeStatus.Skipped, null, "already done", false, null));
            return outcomes;
        }

        var probe = MediaTools.CreateFfmpeg(_logger, _configuration);
        List<SubtitleStreamInfo> streams;

        // A failed or cancelled probe ends the work on this video: going on would mean acting on an
        // empty list and concluding the file has no subtitles.
        using (var scope = new ConsoleCancellationScope(_logger, "probe"))
        {
            try
            {
                await probe.EnsureFfmpegAvailableAsync(scope.Token);
                streams = await probe.ProbeSubtitleStreamsAsync(videoPath, scope.Token);
            }
            catch (OperationCanceledException) when (scope.IsUserCancelled)
            {
                _logger.LogWarning("Cancelled by the user (Ctrl+C confirmed).");
                outcomes.Add(new FileOutcome(videoPath, "probe", OutcomeStatus.Cancelled, null, null, false, null));
                return outcomes;
            }
            catch (Exception ex)
            {
                _logger.LogError("{File} could not be probed: {Message}", Path.GetFileName(videoPath), ex.Message);
                outcomes.Add(new FileOutcome(videoPath, "probe", OutcomeStatus.Failed, null, ex.Message, false, null));
                return outcomes;
            }
        }

        // The table is only printed when there is something to list. An empty probe result still
        // goes on, down to transcription.
        if (streams.Count > 0)
        {
            FfmpegService.DisplayStreamsTable(streams);
        }

        // Streams whose Extraction is None cannot be turned into text, so they never become a
        // target track or a source.
        var readable = streams.Where(s => s.Extraction != SubtitleExtraction.None).ToList();

        var toExtract = new List<SubtitleStreamInfo>();
        var remaining = new List<string>();
        var targetTracks = new List<(string Language, SubtitleStreamInfo Track)>();

        // An explicit --stream pins the source track: every target is then translated from it.
        var pinned = _settings.StreamSelection is { Index: { } index }
            ? readable.FirstOrDefault(s => s.StreamIndex == index)
            : null;
        // A --stream index that names no readable stream fails the whole video. Falling back
        // silently would translate from a track the user did not choose.
        if (_settings.StreamSelection?.Index is { } pinnedIndex && pinned is null)
        {
            var available = readable.Count > 0
                ? string.Join(", ", readable.Select(s => s.StreamIndex))
                : "none";

            _logger.LogError(
                "--stream {Index} cannot be used: it is not a subtitle stream AiSrt can read. Readable stream indexes: {Available}.",
                pinnedIndex,
                available);

            outcomes.Add(new FileOutcome(
                videoPath,
                $"stream {pinnedIndex}",
                OutcomeStatus.Failed,
                null,
                "not a readable subtitle stream",
                false,
                null));

            return outcomes;
        }

        foreach (var target in targets)
        {
            // With a pinned stream, no target gets a track of its own. Every target goes to
            // remaining and is translated from the pinned track, even if the video carries that
            // language already.
            var track = pinned is null
                ? readable
                    .Where(s => LanguageHelper.Satisfies(s.LanguageCode, target))
                    // A track that needs no OCR outranks one that does.
                    .OrderBy(s => s.Extraction != SubtitleExtraction.Text ? 1 : 0)
                    .FirstOrDefault()
                : null;

            if (track is not null)
            {
                _logger.LogInformation("Stream {Index} is already in {Language}: extracting it, no translation needed.", track.StreamIndex, target);

                // Two targets can be satisfied by the same track, for example a base code and a
                // regional one. That track is extracted only once, but both pairs are kept in
                // targetTracks.
                if (!toExtract.Contains(track))
                {
                    toExtract.Add(track);
                }

                targetTracks.Add((target, track));
            }
            else
            {
                remaining.Add(target);
            }
        }

        // A source track is only chosen when some target has no matching track. A pinned --stream
        // always wins over the ranked pick.
        var source = remaining.Count is 0
            ? null
            : pinned ?? PickSourceTrack(readable, explicitSource);
        // The source may also serve as a target's own track. Checking Contains keeps it from being
        // extracted twice.
        if (source is not null && !toExtract.Contains(source))
        {
            toExtract.Add(source);
        }

        var extracted = new List<ExtractedSubtitle>();

        if (toExtract.Count > 0)
        {
            var produced = await RunExtractionAsync(videoPath, outcomes, (ffmpeg, ct) =>
                ffmpeg.ExtractChosenStreamsAsync(videoPath, toExtract, ct));
            if (produced is null)
            {
                return outcomes;
            }

            extracted = produced;
        }

        foreach (var (target, track) in targetTracks)
        {
            // Each track found for a target went into toExtract, but the extraction can still
            // return nothing for it. That target then rejoins remaining and is produced by
            // translation rather than lost.
            if (!extracted.Any(e => e.StreamIndex == track.StreamIndex))
            {
                _logger.LogWarning("Stream {Index} ({Language}) could not be extracted: producing {Language} by translation instead.", track.StreamIndex, target, target);
                remaining.Add(target);
            }
        }

        if (remaining.Count > 0)
        {
            ExtractedSubtitle? sourceSubtitle = null;

            // A track meant for a target could not be extracted: fall back on another readable one
            // before conceding everything to whisper.
            if (source is null && targetTracks.Count > 0)
            {
                var failed = toExtract
                    .Where(t => !extracted.Any(e => e.StreamIndex == t.StreamIndex))
                    .Select(t => t.StreamIndex)
                    .ToHashSet();

                source = PickSourceTrack(
                    readable.Where(s => !failed.Contains(s.StreamIndex)).ToList(),
                    explicitSource);

                if (source is not null && !extracted.Any(e => e.StreamIndex == source.StreamIndex))
                {
                    // A local copy of source, since the lambda below needs a variable that is not
                    // reassigned.
                    var chosen = source;
                    var fallback = await RunExtractionAsync(videoPath, outcomes, (ffmpeg, ct) =>
                        ffmpeg.ExtractChosenStreamsAsync(videoPath, [chosen], ct));
                    // A null here means the fallback extraction failed or was cancelled, and
                    // RunExtractionAsync has already recorded an outcome for it. Work on this
                    // video stops rather than going on to transcription.
                    if (fallback is null)
                    {
                        return outcomes;
                    }

                    extracted.AddRange(fallback);
                }
            }

            if (source is not null)
            {
                sourceSubtitle = extracted.FirstOrDefault(e => e.StreamIndex == source.StreamIndex);
            }

            // There is no usable text to translate from. Either no readable track exists, or the
            // chosen one produced no file. Both cases end in whisper.
            if (sourceSubtitle is null)
            {
                if (source is not null)
                {
                    _logger.LogWarning("The subtitle track could not be extracted: transcribing the audio instead.");
                }
                else
                {
                    _logger.LogInformation("{File} has no subtitle to translate from: transcribing its audio with whisper.", Path.GetFileName(videoPath));
                }

                // The configured spoken language comes first; the explicit source language is the
                // fallback.
                var audioLanguage = _settings.AudioLanguage
                    ?? (explicitSource is null ? null : LanguageHelper.BaseCode(explicitSource));

                sourceSubtitle = await RunTranscriptionAsync(videoPath, audioLanguage, outcomes);
            }

            if (sourceSubtitle is not null)
            {
                // An unidentified source language falls back on the one the user gave.
                var from = sourceSubtitle.LanguageCode == "und" ? explicitSource : sourceSubtitle.LanguageCode;
                // Every target still in remaining is translated in one call from the single source
                // subtitle. If sourceSubtitle is null because transcription also failed, those
                // targets get no outcome here beyond the transcription failure already recorded.
                outcomes.AddRange(await _session.TranslateFileAsync(sourceSubtitle.FilePath, explicitSource: null, knownSource: from, targets: remaining, skipExisting: skipExisting));
            }
        }

        await MuxIfAskedAsync(videoPath, outcomes);

        return outcomes;
    }

    /// <summary>
    /// The preferred track among the readable ones, in preference order: a track in the explicit
    /// source language first, then one that needs no OCR, then an English track before any other
    /// language and an undetermined one last, and finally the lowest stream index.
    /// </summary>
    internal static SubtitleStreamInfo? PickSourceTrack(List<SubtitleStreamInfo> readable, string? explicitSource) =>
        readable
            .OrderBy(s => explicitSource is not null && LanguageHelper.Satisfies(s.LanguageCode, explicitSource) ? 0 : 1)
            .ThenBy(s => s.Extraction != SubtitleExtraction.Text ? 1 : 0)
            .ThenBy(English)
            .ThenBy(s => s.StreamIndex)
            .FirstOrDefault();

    // The canonical subtitle-file naming rule, checked before ffmpeg is ever started.
    private static bool SubtitleExists(string videoPath, string target) =>
        SubtitleFileNames.VideoSubtitleCandidates(videoPath, target).Any(File.Exists);

    // OCR proofreading is per-video — created and disposed inside this method — so that one video's
    // corrections never leak into the next.
    private async Task<List<ExtractedSubtitle>?> RunExtractionAsync(
        string videoPath,
        List<FileOutcome> outcomes,
        Func<FfmpegService, CancellationToken, Task<List<ExtractedSubtitle>>> extract)
    {
        using var proofreader = OcrTextProofreader.Create(_logger, _configuration, _settings.ProviderOverride);

        // The OCR engine is loaded before the cancellation scope opens; the extraction itself runs
        // inside it.
        var (ocrService, ocrResources) = MediaTools.CreateOcr(_logger, _configuration, proofreader, _settings.ProviderOverride);
        // Disposed with this method, after the cancellation scope, since using declarations
        // dispose in reverse order.
        using var _ = ocrResources;

        using var scope = new ConsoleCancellationScope(_logger, "extraction");

        try
        {
            var produced = await extract(MediaTools.CreateFfmpeg(_logger, _configuration, ocrService), scope.Token);

            outcomes.AddRange(produced.Select(e => new FileOutcome(
                videoPath,
                (e.FromOcr ? "ocr" : "extract") + " " + e.LanguageCode,
                OutcomeStatus.Done,
                e.FilePath,
                null,
                false,
                e.LanguageCode)));

            // An extraction that ran but found nothing is recorded as Skipped, not Failed, and the
            // empty list is still returned rather than null.
            if (produced.Count is 0)
            {
                outcomes.Add(new FileOutcome(videoPath, "extract", OutcomeStatus.Skipped, null, "nothing extracted", false, null));
            }

            return produced;
        }
        catch (OperationCanceledException) when (scope.IsUserCancelled)
        {
            _logger.LogWarning("Extraction was cancelled by the user (Ctrl+C confirmed).");
            outcomes.Add(new FileOutcome(videoPath, "extract", OutcomeStatus.Cancelled, null, null, false, null));
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogError("Extraction stopped: request timed out or network failure ({Message})", ex.Message);
            outcomes.Add(new FileOutcome(videoPath, "extract", OutcomeStatus.Failed, null, "timeout", false, null));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError("{Message}", ex.Message);
            outcomes.Add(new FileOutcome(videoPath, "extract", OutcomeStatus.Failed, null, ex.Message, false, null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Extraction failed");
            outcomes.Add(new FileOutcome(videoPath, "extract", OutcomeStatus.Failed, null, ex.Message, false, null));
        }

        return null;
    }

    private async Task<ExtractedSubtitle?> RunTranscriptionAsync(
        string videoPath,
        string? audioLanguage,
        List<FileOutcome> outcomes)
    {
        // whisper.cpp's download locations are optional configuration.
        var os = RuntimeTarget.Os;
        var whisperDownloadUrl = _configuration[WhisperService.DownloadUrlKey];
        var whisperCudaUrl = _configuration[$"Whisper:DownloadUrl{os}Cuda"];
        var modelBaseUrl = _configuration["Whisper:ModelBaseUrl"];

        // Checked before the cancellation scope: with no download location configured and no
        // whisper-cli installed, transcription cannot run.
        if (string.IsNullOrWhiteSpace(whisperDownloadUrl) &&
            string.IsNullOrWhiteSpace(whisperCudaUrl) &&
            !WhisperService.IsWhisperCliInstalled())
        {
            await Console.Error.WriteLineAsync("Transcription is not available on this platform out of the box.");
            await Console.Error.WriteLineAsync(WhisperService.InstallHint);

            outcomes.Add(new FileOutcome(videoPath, "transcribe", OutcomeStatus.Failed, null, "whisper.cpp not installed", false, null));
            return null;
        }

        // Passing "auto" lets whisper detect the spoken language. The detected code then comes
        // back in produced.LanguageCode.
        var requestedLanguage = audioLanguage ?? "auto";

        // Transcription is long: Ctrl+C must be confirmed, and its message names transcription.
        using var scope = new ConsoleCancellationScope(_logger, "transcription");
        var ffmpeg = MediaTools.CreateFfmpeg(_logger, _configuration);

        try
        {
            await ffmpeg.EnsureFfmpegAvailableAsync(scope.Token);

            var whisper = new WhisperService(_logger, whisperDownloadUrl, whisperCudaUrl, modelBaseUrl);
            var produced = await whisper.TranscribeVideoAsync(
                videoPath,
                _settings.WhisperModel,
                requestedLanguage,
                scope.Token);

            outcomes.Add(new FileOutcome(
                videoPath,
                "transcribe (" + produced.LanguageCode + ")",
                OutcomeStatus.Done,
                produced.FilePath,
                null,
                false,
                produced.LanguageCode));

            return produced;
        }
        catch (OperationCanceledException) when (scope.IsUserCancelled)
        {
            _logger.LogWarning("Transcription was cancelled by the user (Ctrl+C confirmed).");
            outcomes.Add(new FileOutcome(videoPath, "transcribe", OutcomeStatus.Cancelled, null, null, false, null));
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogError("Transcription stopped: request timed out or network failure ({Message})", ex.Message);
            outcomes.Add(new FileOutcome(videoPath, "transcribe", OutcomeStatus.Failed, null, "timeout", false, null));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError("{Message}", ex.Message);
            outcomes.Add(new FileOutcome(videoPath, "transcribe", OutcomeStatus.Failed, null, ex.Message, false, null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transcription failed");
            outcomes.Add(new FileOutcome(videoPath, "transcribe", OutcomeStatus.Failed, null, ex.Message, false, null));
        }

        return null;
    }

    /// <summary>
    /// Sends each thing just extracted or transcribed through the same code path a standalone
    /// subtitle file takes, sharing the session's provider and its cancellation.
    ///
    /// With no explicit --translate-to, an interactive run asks for a target language per file and
    /// marks the resulting outcomes optional; a redirected run skips the translation.
    /// </summary>
    private async Task<List<FileOutcome>> TranslateProducedAsync(
        List<ExtractedSubtitle> produced,
        IReadOnlyList<string> translateTo,
        bool skipExisting)
    {
        var outcomes = new List<FileOutcome>();

        foreach (var extracted in produced)
        {
            var name = Path.GetFileName(extracted.FilePath);
            var perFile = translateTo;
            // An empty translateTo means "ask". In that case the outcomes are marked Optional,
            // because the user chose the target on the spot.
            var offered = translateTo.Count is 0;

            if (offered)
            {
                // A redirected run never sees a question: silence is the documented answer.
                if (!ConsolePrompt.IsInteractive)
                {
                    _logger.LogInformation("Skipping the translation of {File}: no --translate-to given.", name);
                    continue;
                }

                // Show the codes before the question.
                Console.WriteLine();
                Console.WriteLine("Language codes: " + LanguageHelper.GetSupportedLanguageCodesLine());

                var target = ReadValidLanguageCode(name);
                if (target is null)
                {
                    continue;
                }

                perFile = [target];
            }

            // A language that could not be identified is not passed on as the source.
            var fromLanguage = extracted.LanguageCode == "und" ? null : extracted.LanguageCode;

            var results = await _session.TranslateFileAsync(extracted.FilePath, explicitSource: null, knownSource: fromLanguage, targets: perFile, skipExisting: skipExisting);

            // The with-expression copies each outcome with Optional set. Outcomes from an explicit
            // --translate-to are added unchanged.
            outcomes.AddRange(offered ? results.Select(r => r with { Optional = true }) : results);

            // A Ctrl+C cancels the whole run, not just the round it was pressed in.
            if (results.Any(r => r.Status == OutcomeStatus.Cancelled))
            {
                _logger.LogWarning("Remaining translations skipped.");
                break;
            }
        }

        return outcomes;
    }

    // Asks for a target language, with one retry on an unsupported code. An unsupported code is
    // never handed back.
    //
    // Returns null — skip this file, carry on with the rest — rather than ending the run: a blank
    // answer, end of input or an unanswerable prompt is a decision about one file.
    private static string? ReadValidLanguageCode(string fileName)
    {
        var answer = ConsolePrompt.Prompt($"Translate {fileName} to another language? Enter target code or press Enter to skip: ");

        if (answer is null)
        {
            Console.WriteLine("No answer available on stdin: skipping the translation of " + fileName + ". Use --translate-to to choose a language.");
            return null;
        }

        var trimmed = answer.Trim();

        if (trimmed.Length is 0)
        {
            return null;
        }

        // A code accepted on the first answer is normalized before use. For example, a
        // region-tagged code is returned in its canonical form rather than as typed.
        if (LanguageHelper.IsSupported(trimmed))
        {
            return LanguageHelper.Normalize(trimmed);
        }

        // A base code, or one with a region or script tag naming the variety a subtitle contains.
        var expectedFormat = "a two-letter ISO 639-1 code (fr, es, de, ja...), optionally with a region or script (pt-BR, es-419, zh-Hant)";
        var retry = ConsolePrompt.Prompt($"Unsupported language code '{trimmed}'. Enter {expectedFormat}, or press Enter to skip: ")?.Trim();

        // Only one retry is given. A second unsupported code, a blank answer or end of input all
        // skip this file.
        if (string.IsNullOrEmpty(retry) || !LanguageHelper.IsSupported(retry))
        {
            Console.WriteLine("Skipping " + fileName + ".");
            return null;
        }

        return LanguageHelper.Normalize(retry);
    }

    // Adds the text subtitles this run produced to the video when --mux was given and nothing was
    // cancelled. Tracks extracted from the video itself are not added back.
    private async Task MuxIfAskedAsync(string videoPath, List<FileOutcome> outcomes)
    {
        // A single Cancelled outcome anywhere, including an earlier probe or translation, means no
        // mux.
        if (!_settings.Mux || outcomes.Any(o => o.Status == OutcomeStatus.Cancelled))
        {
            return;
        }

        var subtitles = outcomes
            .Where(o => o.Status == OutcomeStatus.Done && o.Output is not null && !o.Step.StartsWith("extract", StringComparison.Ordinal))
            .Where(o => Path.GetExtension(o.Output!).ToLowerInvariant() is ".srt" or ".ass" or ".ssa")
            .Select(o => (Path: o.Output!, Language: o.Language ?? "und"))
            .DistinctBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (subtitles.Count is 0)
        {
            _logger.LogInformation("--mux: no new subtitle to add to {File}.", Path.GetFileName(videoPath));
            return;
        }

        using var scope = new ConsoleCancellationScope(_logger, "mux");
        var ffmpeg = MediaTools.CreateFfmpeg(_logger, _configuration);

        try
        {
            var output = await ffmpeg.MuxSubtitlesAsync(videoPath, subtitles, scope.Token);
            outcomes.Add(new FileOutcome(videoPath, "mux", OutcomeStatus.Done, output, null, false, null));
        }
        catch (OperationCanceledException) when (scope.IsUserCancelled)
        {
            outcomes.Add(new FileOutcome(videoPath, "mux", OutcomeStatus.Cancelled, null, null, false, null));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
        {
            _logger.LogError("{Message}", ex.Message);
            outcomes.Add(new FileOutcome(videoPath, "mux", OutcomeStatus.Failed, null, ex.Message, false, null));
        }
    }

    private static int English(SubtitleStreamInfo s) =>
        LanguageHelper.Satisfies(s.LanguageCode, "en") ? 0 : s.LanguageCode == "und" ? 2 : 1;
}
