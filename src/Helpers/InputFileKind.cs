namespace AiSrt.Helpers;

/// <summary>What kind of input a path names.</summary>
public enum InputFileKind
{
    Srt,
    ConvertibleSubtitle,
    Media,
    /// <summary>
    /// Unreadable and Unknown are separate members, so a path that cannot be opened is kept apart
    /// from one whose type is simply not recognized.
    /// </summary>
    Unreadable,
    Unknown,
}
