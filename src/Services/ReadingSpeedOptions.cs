namespace AiSrt.Services;

/// <summary>How translated or generated subtitles should be checked against viewer reading speed.</summary>
public sealed record ReadingSpeedOptions(
    bool Check,
    double MaxCharsPerSecond,
    bool Condense,
    string CondenseSystemPrompt =
        "You are a professional subtitle editor. You condense subtitles so they can be read in the time they are displayed, keeping their meaning, tone and language. You never translate.",
    string CondenseInstruction =
        "Each entry below starts with its maximum length in brackets, for example [42]. " +
        "Rewrite each entry so it fits in that many characters: shorten wording, drop fillers and repetitions, keep names and the essential meaning. " +
        "Keep the language of the entry. Do not output the bracketed number. " +
        "Reply with one rewritten entry per input, in the same order, each followed by a line containing exactly ===END_BLOCK===.");
