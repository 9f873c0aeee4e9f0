namespace AiSrt.Subtitles;

/// <summary>What a subtitle path says about the file.</summary>
public static class SubtitlePaths
{
    /// <summary>
    /// Whether the file is in a format that carries styles and positions (.ass/.ssa), which a
    /// translation can keep.
    /// </summary>
    public static bool HasStyledFormat(string path) => SubtitleFormats.FromPath(path) == SubtitleFormat.Ass;
}
