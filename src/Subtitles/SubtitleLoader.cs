using Microsoft.Extensions.Logging.Abstractions;

namespace AiSrt.Subtitles;

/// <summary>Loads the blocks of a text subtitle file, whatever its format.</summary>
public static class SubtitleLoader
{
    /// <summary>
    /// The blocks of an .ass/.ssa file (its dialogue lines) or, for any other file, of its .srt
    /// cues. Malformed .srt blocks are skipped silently here: the translation parses the file
    /// again and logs them then.
    /// </summary>
    public static Task<List<SubtitleBlock>> LoadBlocksAsync(string path, CancellationToken ct) =>
        Task.Run(() => SubtitleFormats.FromPath(path) == SubtitleFormat.Ass
            ? AssDocument.Load(path).ToBlocks()
            : SrtParser.Parse(path, NullLogger.Instance), ct);

    /// <summary>
    /// The failures that make a file unreadable (missing, locked, not an .ass AiSrt can
    /// read), and a cancel while loading.
    /// </summary>
    public static bool IsSubtitleReadFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException;
}
