namespace AiSrt.Models;

/// <summary>What a finished item came to.</summary>
public enum OutcomeStatus
{
    /// <summary>
    /// These are the final states of a finished item. Done, Skipped, Failed and Cancelled are
    /// distinct outcomes.
    /// </summary>
    Done,
    Skipped,
    Failed,
    Cancelled,
}
