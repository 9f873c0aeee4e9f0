/*
 * Deserialization targets for one entry of a "streams" array: its index, its codec name, and an
 * optional tags object carrying a language that callers must null-check.
 */
using System.Text.Json.Serialization;

namespace AiSrt.Models;

public class FfprobeStream
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("codec_name")]
    public string CodecName { get; set; } = string.Empty;

    [JsonPropertyName("tags")]
    public FfprobeStreamTags? Tags { get; set; }
}

public class FfprobeStreamTags
{
    [JsonPropertyName("language")]
    public string? Language { get; set; }
}
