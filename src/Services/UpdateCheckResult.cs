/*
 * Holds an update-check reply read by System.Text.Json, mapping camelCase JSON names onto these
 * properties; missing fields stay false or null.
 */
using System.Text.Json.Serialization;

namespace AiSrt.Services;

public class UpdateCheckResult
{
    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }
    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }
    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }
    [JsonPropertyName("blogPageUrl")]
    public string? BlogPageUrl { get; set; }
}
