namespace AiSrt.Subtitles;

/// <summary>The text subtitle formats aisrt reads itself.</summary>
public enum SubtitleFormat
{
    Srt,
    /// <summary>
    /// Advanced SubStation Alpha (.ass) and SubStation Alpha (.ssa): both read and written by
    /// <see cref="AiSrt.Services.AssDocument"/>.
    /// </summary>
    Ass,
    /// <summary>Any other text format (.vtt, .sub, ...): converted to .srt by ffmpeg.</summary>
    Other,
}
