using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AiSrt.Workflows;

/// <summary>
/// What a run should do, decided once from the command line and then applied to
/// every input file.
/// </summary>
public sealed record RunPlan
{
    public required RunMode Mode { get; init; }
    public required IReadOnlyList<string> Targets { get; init; }
    public required IReadOnlyList<string> TranslateTo { get; init; }
    public string? ExplicitSource { get; init; }
    public required TranslationSettings Translation { get; init; }
    public required MediaSettings Media { get; init; }
}

/// <summary>
/// Owns one <see cref="RunPlan"/> and runs it over a batch of files, or watches a
/// folder and runs it over each new arrival.
///
/// One runner holds one translation session (shared across the batch) and one
/// media workflow; <see cref="Dispose"/> releases the session.
/// </summary>
public sealed class BatchRunner : IDisposable
{
    private readonly ILogger _logger;
    private readonly RunPlan _plan;
    private readonly TranslationSession _session;
    private readonly MediaWorkflow _media;

    public BatchRunner(ILogger logger, IConfiguration configuration, RunPlan plan)
    {
        _logger = logger;
        _plan = plan;
        _session = new TranslationSession(logger, configuration, plan.Translation);
        _media = new MediaWorkflow(logger, configuration, _session, plan.Media);
    }

    /// <summary>Runs the plan over a fixed list of files, then prints the report.</summary>
    /// <param name="scanned">
    /// Files that came from directory scanning, as opposed to named explicitly.
    /// A scanned subtitle that already is in the target language is left alone
    /// (<c>Translate to fr</c> over a folder that already holds a French subtitle);
    /// naming it yourself says what the intent was, and the rewrite happens.
    /// </param>
    public async Task<int> RunAsync(
        IReadOnlyList<string> files, IReadOnlySet<string> scanned, CancellationToken ct)
    {
        var report = new RunReport();

        for (var i = 0; i < files.Count; i++)
        {
            if (files.Count > 1)
            {
                Console.WriteLine();
                Console.WriteLine($"--- [{i + 1}/{files.Count}] {Path.GetFileName(files[i])} ---");
            }

            // Listing streams touches no translation, so it bypasses ProcessGuardedAsync and the
            // scanned-file skip rules; a nonzero exit code from the lister counts as a failure.
            if (_plan.Mode == RunMode.Streams)
            {
                var exit = await _media.ListStreamsAsync(files[i], ct);
                report.Add(new FileOutcome(files[i], "list streams",
                    exit == 0 ? OutcomeStatus.Done : OutcomeStatus.Failed));
                continue;
            }

            // A file counts as scanned only if it appears in the scanned set by its exact path
            // string, so both lists must carry the same full paths that InputExpander produced.
            report.AddRange(await ProcessGuardedAsync(files[i], scanned.Contains(files[i])));

            // ProcessGuardedAsync lets OperationCanceledException through, so this check only
            // fires when a cancelled outcome was recorded; the totals and the report below are
            // still printed for the files already done.
            if (report.IsCancelled)
            {
                _logger.LogWarning("Run stopped: the remaining files were not processed.");
                break;
            }
        }

        _session.ReportTotals();
        report.Print();
        return report.ExitCode;
    }

    /// <summary>
    /// Folder watch mode: rescans every <paramref name="interval"/> and translates
    /// whatever appeared since the previous scan. Runs until Ctrl+C.
    /// </summary>
    public async Task<int> WatchAsync(
        IReadOnlyList<string> directories, bool recursive, TimeSpan interval)
    {
        // lastSeen holds the signature from the previous scan and is what proves a file has
        // stopped growing; handled holds the version already processed. Both ignore case, matching
        // how the scanner compares paths.
        var lastSeen = new Dictionary<string, (long Size, DateTime Written)>(
            StringComparer.OrdinalIgnoreCase);
        var handled = new Dictionary<string, (long Size, DateTime Written)>(
            StringComparer.OrdinalIgnoreCase);

        var report = new RunReport();

        _logger.LogInformation(
            "Watching {Directories} every {Seconds}s{Recursive}. Press Ctrl+C to stop.",
            string.Join(", ", directories),
            (int)interval.TotalSeconds,
            recursive ? " (subfolders included)" : string.Empty);

        var firstScan = true;

        while (true)
        {
            // A folder that fails to scan contributes nothing this round, so its files are neither
            // taken nor forgotten; lastSeen keeps their old signatures until the folder reads
            // again.
            var current = new List<string>();
            foreach (var directory in directories)
            {
                try
                {
                    // ScanDirectory only ever looks for media and subtitle extensions on its own.
                    current.AddRange(InputExpander.ScanDirectory(directory, recursive));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A drive that vanished for a moment shouldn't kill the whole watch.
                    _logger.LogWarning(
                        "Cannot read {Directory} right now ({Message}); trying again in {Seconds}s.",
                        directory,
                        ex.Message,
                        (int)interval.TotalSeconds);
                }
            }

            foreach (var file in current)
            {
                var info = new FileInfo(file);
                if (!info.Exists)
                {
                    continue;
                }

                // Size plus last-write time is the version identity. A file rewritten with the
                // same size and timestamp is not picked up again.
                var signature = (Size: info.Length, Written: info.LastWriteTimeUtc);

                // Already processed this exact version — leave it alone.
                if (handled.TryGetValue(file, out var done) && done == signature)
                {
                    continue;
                }

                // A file that just appeared may still be being copied: it is taken only
                // once its size and timestamp are unchanged since the previous scan.
                // On the first scan a file already older than one interval counts as settled.
                var isSettled = (lastSeen.TryGetValue(file, out var previous) && previous == signature)
                    || (firstScan && DateTime.UtcNow - info.LastWriteTimeUtc > interval);

                // This is updated even when the file is not taken, so the next scan compares
                // against the latest size rather than the first one seen.
                lastSeen[file] = signature;

                if (!isSettled)
                {
                    continue;
                }

                Console.WriteLine();
                Console.WriteLine("--- New file: " + file + " ---");

                // Directory scanning only ever picks up media and subtitle files, so
                // every arrival in watch mode came from the scanner.
                var outcomes = await ProcessGuardedAsync(file, fromScan: true);
                report.AddRange(outcomes);

                // Remember this version even if it failed, so it isn't retried every scan.
                handled[file] = signature;

                // Stop dead on the first cancellation — pressing Ctrl+C deep in a
                // translation must actually stop, not move on to the next file.
                if (outcomes.Any(o => o.Status == OutcomeStatus.Cancelled))
                {
                    // Cancellation ends the watch without printing the report and returns 2.
                    _session.ReportTotals();
                    return 2;
                }
            }

            firstScan = false;

            // The Ctrl+C scope is created fresh for each wait and disposed at the end of each loop
            // pass, so it only covers the pause between scans, not processing.
            using var scope = new ConsoleCancellationScope(_logger, "watch");
            try
            {
                await Task.Delay(interval, scope.Token);
            }
            catch (OperationCanceledException) when (scope.IsUserCancelled)
            {
                _logger.LogInformation("Watch stopped.");
                _session.ReportTotals();
                report.Print();
                // Stopping with Ctrl+C during the pause is the normal way out of watch mode, so
                // exit code 2 is mapped to 0 here; any other code is returned as the report gives
                // it.
                return report.ExitCode == 2 ? 0 : report.ExitCode;
            }
        }
    }

    // ------------------------------------------------------------------ one file

    /// <summary>
    /// Runs <see cref="ProcessAsync"/> and converts any exception into a failed
    /// <see cref="FileOutcome"/>.
    ///
    /// A run over a whole folder must not stop at the first file that throws.
    /// Cancellation is the one thing that does propagate.
    /// </summary>
    private async Task<List<FileOutcome>> ProcessGuardedAsync(string file, bool fromScan)
    {
        try
        {
            return await ProcessAsync(file, fromScan);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "{File} failed", Path.GetFileName(file));
            // This single "process" outcome replaces whatever outcomes the file would have
            // produced before it threw.
            return [new FileOutcome(file, "process", OutcomeStatus.Failed, Detail: ex.Message)];
        }
    }

    private async Task<List<FileOutcome>> ProcessAsync(string file, bool fromScan)
    {
        var targets = _plan.Targets;
        var outcomes = new List<FileOutcome>();

        // Directory scanning lists every subtitle. Those already in the target
        // language need no rewrite — writing them would only restate them.
        // An explicitly named subtitle is the caller's stated intent and wins.
        if (fromScan
            && _plan.Mode == RunMode.Translate
            && InputExpander.IsSubtitle(file)
            && SourceLanguageDetector.FromFileName(file) is { } named
            && targets.Any(t => LanguageHelper.AreSame(named, t)))
        {
            outcomes.Add(new FileOutcome(
                file, "translate to " + named, OutcomeStatus.Skipped,
                Detail: "already in " + named));

            // Matching goes through LanguageHelper.AreSame rather than string equality, so targets
            // that AreSame treats as one language are all dropped together.
            var remaining = targets.Where(t => !LanguageHelper.AreSame(named, t)).ToArray();
            if (remaining.Length == 0)
            {
                // Nothing left to produce.
                return outcomes;
            }

            targets = remaining;
        }

        var kind = InputFileClassifier.Classify(file);
        var isSubtitle = kind is InputFileKind.Srt or InputFileKind.ConvertibleSubtitle;

        // --extract / --transcribe work on media by definition: they write subtitle
        // files by stripping or transcribing a video, so feeding them a subtitle is a
        // straight mistake.
        if (_plan.Mode is RunMode.Extract or RunMode.Transcribe)
        {
            if (isSubtitle)
            {
                _logger.LogError(
                    "{File} is already a subtitle file; {Mode} expects a video file.",
                    Path.GetFileName(file),
                    _plan.Mode == RunMode.Extract ? "--extract" : "--transcribe");

                return [new FileOutcome(file, "media",
                    fromScan ? OutcomeStatus.Skipped : OutcomeStatus.Failed,
                    Detail: "not a video")];
            }

            // Extract and transcribe receive _plan.TranslateTo, not the trimmed target list; the
            // skip above only applies to translate mode.
            return _plan.Mode == RunMode.Extract
                ? await _media.ExtractAsync(file, _plan.TranslateTo, fromScan)
                : await _media.TranscribeAsync(file, _plan.TranslateTo, fromScan);
        }

        if (kind == InputFileKind.Media)
        {
            // Media uses the full _plan.Targets, because the already-in-target skip only applies
            // to subtitles.
            return await _media.AutoAsync(file, _plan.Targets, _plan.ExplicitSource, fromScan);
        }

        if (kind == InputFileKind.Unknown)
        {
            // What this means depends on how the file was asked for (see InputFileClassifier):
            // a folder full of pictures, or a shell glob that also swept up a .png, is part of
            // the batch and is skipped with a note; a file named on the command line and not
            // readable as a subtitle is told plainly that it is not a subtitle.
            if (fromScan)
            {
                return [new FileOutcome(
                    file, "translate", OutcomeStatus.Skipped,
                    Detail: "not a text subtitle")];
            }

            Console.Error.WriteLine(
                "Error: " + Path.GetFileName(file) + " is not a subtitle file AiSrt can read.");
            Console.Error.WriteLine(
                "Expected a text subtitle file: .srt, or .ass, .ssa, .vtt, .sub converted automatically.");
            Console.Error.WriteLine(
                "Bitmap subtitles (VobSub .sub/.idx, PGS, DVD) are images, not text: they have to be read with OCR first.");
            Console.Error.WriteLine(
                "AiSrt does that for a PGS track still inside a video (--extract), not for a subtitle file on its own.");
            return [new FileOutcome(
                file, "translate", OutcomeStatus.Failed,
                Detail: "not a subtitle file")];
        }

        outcomes.AddRange(
            await _session.TranslateFileAsync(file, _plan.ExplicitSource, knownSource: null, targets: targets, skipExisting: fromScan));

        return outcomes;
    }

    public void Dispose() => _session.Dispose();
}
