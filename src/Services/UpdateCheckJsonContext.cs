using System.Text.Json.Serialization;

namespace AiSrt.Services;

/// <summary>Source-generated JSON reader for the update service's answer.</summary>
[JsonSerializable(typeof(UpdateCheckResult))]
internal sealed partial class UpdateCheckJsonContext : JsonSerializerContext
{
}
