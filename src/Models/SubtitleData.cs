using System.Collections.Generic;
using AiSrt.Services;

namespace AiSrt.Models;

public class SubtitleBlock
{
    public int Index { get; set; }
    public string Time { get; set; } = string.Empty;
    public List<string> TextLines { get; set; } = new();
}

public class SubtitleStreamInfo
{
    public int StreamIndex { get; set; }
    public string CodecName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "und", so a stream with no language tag still carries a code.
    /// </summary>
    public string LanguageCode { get; set; } = "und";

    /// <summary>
    /// How to get SRT text out of this stream.
    /// </summary>
    public required SubtitleExtraction Extraction { get; set; }
}
