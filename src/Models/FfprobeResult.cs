/*
 * Deserialization target whose "streams" JSON array fills Streams, which starts as an empty list.
 */
using System.Text.Json.Serialization;

namespace AiSrt.Models;

public class FfprobeResult
{
    [JsonPropertyName("streams")]
    public List<FfprobeStream> Streams { get; set; } = [];
}
