namespace AiSrt.Subtitles;

/// <summary>The format of a subtitle file, from its extension.</summary>
public static class SubtitleFormats
{
    public static SubtitleFormat FromPath(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".srt" => SubtitleFormat.Srt,
        ".ass" or ".ssa" => SubtitleFormat.Ass,
        _ => SubtitleFormat.Other,
    };
}
