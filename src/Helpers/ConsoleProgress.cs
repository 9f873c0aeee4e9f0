using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace AiSrt.Helpers;

/// <summary>
/// Reports progress for a batch of identical work units - translated cues, OCR'd frames -
/// the two loops that can run for ten minutes on a big backlog with nothing to watch.
/// A block bar when the console is a terminal, a log line when the output has
/// been redirected (a CI job, a captured file) where a drawing bar would interleave its
/// control characters into the log.
/// </summary>
public sealed class ConsoleProgress
{
    private readonly ILogger _logger;
    private readonly string _unit;
    private readonly int _total;
    // the work that a previous run finished - when the batch resumes, the ETA is
    // computed from the throughput of THIS run, not extrapolated across the gap
    private readonly int _alreadyDone;
    private readonly bool _drawBar;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private bool _barVisible;

    public ConsoleProgress(ILogger logger, string unit, int total, int alreadyDone = 0)
    {
        _logger = logger;
        _unit = unit;
        // A zero or negative total is raised to 1 so the fraction and ETA never divide by zero;
        // Report then clamps every count to this floor.
        _total = Math.Max(1, total);
        _alreadyDone = alreadyDone;
        // Decided once per instance, so disabling prompts later does not switch a bar already in
        // use back to log lines.
        _drawBar = ConsolePrompt.IsInteractive && !Console.IsOutputRedirected;
    }

    /// <summary>Report that <paramref name="done"/> units of work are finished.</summary>
    public void Report(int done)
    {
        done = Math.Clamp(done, 0, _total);
        double fraction = (double)done / _total;
        string eta = FormatEta(done);

        if (_drawBar)
        {
            const int width = 28;
            int filled = (int)Math.Round(fraction * width);
            // The leading carriage return redraws the bar over itself; the trailing spaces blank
            // leftovers when the new line is shorter than the last one.
            string bar = string.Create(CultureInfo.InvariantCulture, $"\r  [{new string('#', filled)}{new string('-', width - filled)}] {fraction,4:P0}  {done}/{_total} {_unit}  {Format(_stopwatch.Elapsed)} elapsed{eta}   ");
            Console.Write(bar);
            _barVisible = true;
            // A finished bar ends its own line so the next output does not start after the bar
            // text.
            if (done >= _total)
            {
                Complete();
            }
        }
        else
        {
            _logger.LogInformation("Progress: {Done}/{Total} {Unit} ({Percent:P0}) - elapsed: {Elapsed}{Eta}",
                done, _total, _unit, fraction, Format(_stopwatch.Elapsed), eta);
        }
    }

    // Must be called before any other output that the caller wants on a fresh line.
    public void Complete()
    {
        if (_barVisible)
        {
            Console.WriteLine();
            _barVisible = false;
        }
    }

    private string FormatEta(int done)
    {
        // Units carried over from a resumed run are excluded, so with 100 already done, 120 now
        // done after 40 s and a total of 300, the ETA is 40 / 20 * 180 = 360 s.
        int doneThisRun = done - _alreadyDone;
        // No ETA until this run has finished at least one unit, and none once the batch is
        // complete.
        if (doneThisRun <= 0 || done >= _total)
        {
            return string.Empty;
        }

        double remainingSeconds = _stopwatch.Elapsed.TotalSeconds / doneThisRun * (_total - done);
        return ", ETA " + Format(TimeSpan.FromSeconds(remainingSeconds));
    }

    private static string Format(TimeSpan time)
    {
        // Hours appear only past one hour, so 75 s shows as 1:15 and 3725 s as 1:02:05.
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }
}
