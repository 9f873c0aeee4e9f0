namespace AiSrt.Models;

/// <summary>
/// How a single recipe step for an input file ended. Skipped and Cancelled
/// are not failures: a session with only those is a clean, successful run.
/// </summary>
public enum OutcomeStatus
{
    /// <summary>
    /// Only Failed affects the exit code, and only when the outcome is not Optional; the other
    /// three always leave a clean exit unless Cancelled.
    /// </summary>
    Done,       // ran to completion
    Skipped,    // already satisfied (up-to-date, or media carries no subtitles)
    Failed,     // the step had a real error
    /// <summary>
    /// Any single Cancelled outcome turns the whole run's exit code into 2, whatever else failed.
    /// </summary>
    Cancelled   // Ctrl+C — stop rather than ran on
}

/// <summary>
/// One (input, step) result. Kept terse on purpose: the report exists to say
/// what ran, what didn't, and where the artifact is — not to replay the log.
/// </summary>
/// <param name="Language">
/// The ISO 639-1 code of the single `--lang` track this outcome belongs to, or
/// null for an outcome that applies to the whole file. Tagging it is what lets
/// the report account for EVERY requested track: a track the file doesn't carry
/// gets no step of its own, and without this it would vanish from the report as
/// if it had never been asked for.
/// </param>
public sealed record FileOutcome(
    string Input,
    string Step,
    OutcomeStatus Status,
    string? Output = null,
    string? Detail = null,
    bool Optional = false,
    string? Language = null)
{
    /// <summary>
    /// A failure the run may continue past — a track no configured provider could
    /// translate — as opposed to a hard failure that's worth the batch's exit code.
    /// </summary>
    public bool Optional { get; init; } = Optional;
}
