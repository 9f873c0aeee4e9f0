/*
 * Collects one FileOutcome per input and step, in the order they are added, then turns that list
 * into a process exit code and a console summary. ExitCode and Print only read the list, so their
 * result depends on everything added before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AiSrt.Models;

/// <summary>
/// Records what happened across a run and prints a summary at the end.
/// </summary>
public sealed class RunReport
{
    private readonly List<FileOutcome> _outcomes = new();

    public bool IsCancelled => _outcomes.Any(o => o.Status == OutcomeStatus.Cancelled);

    public void Add(FileOutcome outcome) => _outcomes.Add(outcome);

    public void AddRange(IEnumerable<FileOutcome> outcomes) => _outcomes.AddRange(outcomes);

    /// <summary>
    /// Process exit code for the run. 2 means the user stopped it, 1 a failure,
    /// 0 a clean success (done or skipped).
    /// </summary>
    public int ExitCode
    {
        get
        {
            if (IsCancelled) return 2;
            // Cancellation is checked first, so a run with both a Cancelled and a hard Failed
            // outcome exits with 2. Optional failures never raise the code to 1.
            return _outcomes.Any(o => o.Status == OutcomeStatus.Failed && !o.Optional) ? 1 : 0;
        }
    }

    public void Print()
    {
        // With zero or one outcome, nothing is printed.
        if (_outcomes.Count <= 1)
            return;

        Console.WriteLine();
        Console.WriteLine("=== Summary ===");

        foreach (var o in _outcomes)
        {
            string mark = o.Status switch
            {
                OutcomeStatus.Done => "ok     ",
                OutcomeStatus.Skipped => "skipped",
                OutcomeStatus.Cancelled => "stopped",
                _ => "FAILED "
            };

            // Output takes precedence over Detail, and only the file name of each path is shown.
            string tail = o.Output != null
                ? " -> " + Path.GetFileName(o.Output)
                : o.Detail != null ? " (" + o.Detail + ")" : string.Empty;

            Console.WriteLine($"  [{mark}] {Path.GetFileName(o.Input)}: {o.Step}{tail}");
        }

        int done = _outcomes.Count(o => o.Status == OutcomeStatus.Done);
        int skipped = _outcomes.Count(o => o.Status == OutcomeStatus.Skipped);
        // This count includes Optional failures, so the summary can report "1 failed" while
        // ExitCode is 0.
        int failed = _outcomes.Count(o => o.Status == OutcomeStatus.Failed);
        Console.WriteLine($"  {done} done, {skipped} skipped, {failed} failed");
        Console.WriteLine("===============");
    }
}
