using System.Text.Json.Serialization;

namespace AiSrt.Models;

/// <summary>Source-generated JSON reader for ffprobe's <c>-print_format json</c> output.</summary>
[JsonSerializable(typeof(FfprobeResult))]
internal sealed partial class FfprobeJsonContext : JsonSerializerContext
{
}
