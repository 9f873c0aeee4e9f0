using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AiSrt.Helpers;
using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// Checks with the update service whether a new version is available. The request carries the
/// tool name, platform, architecture, the current version and the language as query parameters
/// (GET, no body). The service answers with the latest version, the blog page of that version,
/// and a direct download URL.
/// </summary>
public static partial class UpdateCheckService
{
    private const string DisabledValue = "off";
    private const string DefaultUpdateCheckApiUrl = "https://updates.example/api/updatecheck";
    private const string ToolName = "AiSrt";
    private const string Architecture = "x64";
    private const int MaxVersionLength = 32;
    private const int MaxUrlLength = 2048;

    /// <summary>
    /// Shared client. The timeout is deliberately short so that a slow answer never delays the user.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4),
    };

    /// <summary>
    /// Asks the update service. Returns <c>null</c> when the remote check is disabled,
    /// the service can't be reached, or its answer can't be read.
    /// </summary>
    /// <param name="currentVersion">Version of the running assembly.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="apiUrl">Service base URL; <c>null</c> uses the fixed default, <c>off</c> disables the check.</param>
    public static async Task<UpdateCheckResult?> CheckForUpdateAsync(string currentVersion, CancellationToken ct, string? apiUrl = null)
    {
        // The comparison ignores case, so "OFF" or "Off" also disables the check; a null apiUrl
        // falls through to the default URL.
        if (string.Equals(apiUrl, DisabledValue, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // Only the tool name and current version are escaped; platform, architecture and
            // language are inserted as they come, and apiUrl is used as given, so it must not
            // already carry a query string.
            string url = $"{apiUrl ?? DefaultUpdateCheckApiUrl}" +
                         $"?name={Uri.EscapeDataString(ToolName)}" +
                         $"&platform={GetPlatform()}" +
                         $"&architecture={Architecture}" +
                         $"&currentVersion={Uri.EscapeDataString(currentVersion)}" +
                         $"&lang={GetLanguage()}";

            using HttpResponseMessage response = await HttpClient.GetAsync(url, ct);
            // A non-success status is treated like an unreachable service rather than an error.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
            // The source-generated context is used instead of reflection-based deserialization; a
            // JSON "null" body yields a null result.
            UpdateCheckResult? result = await JsonSerializer.DeserializeAsync(
                stream, UpdateCheckJsonContext.Default.UpdateCheckResult, ct);
            if (result is null)
            {
                return null;
            }

            // Every remote field is cleaned before it is returned, because the caller prints them;
            // a field that is blank or only control characters becomes null.
            result.LatestVersion = SanitizeRemoteText(result.LatestVersion, MaxVersionLength);
            result.DownloadUrl = SanitizeRemoteText(result.DownloadUrl, MaxUrlLength);
            result.BlogPageUrl = SanitizeRemoteText(result.BlogPageUrl, MaxUrlLength);
            return result;
        }
        catch
        {
            // Offline, DNS failure, timeout, HTTP error, unreadable answer: the request is silent.
            return null;
        }
    }

    /// <summary>
    /// Makes a service-supplied string safe to display: control characters are removed (so a
    /// malicious answer can't rewrite terminal output), the result is trimmed, and it is capped
    /// at <paramref name="maxLength"/> characters. Returns <c>null</c> for empty input.
    /// </summary>
    internal static string? SanitizeRemoteText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The capacity is only a starting size; the cap is applied after trimming.
        var builder = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (char ch in value)
        {
            if (char.IsControl(ch))
            {
                continue;
            }

            builder.Append(ch);
        }

        string sanitized = builder.ToString().Trim();
        // Trimming comes first, so leading spaces never use up the limit: 40 characters with 5
        // leading spaces keep 32 of the remaining 35.
        if (sanitized.Length > maxLength)
        {
            sanitized = sanitized[..maxLength];
        }

        return sanitized.Length == 0 ? null : sanitized;
    }

    private static string GetPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macos";
        // Any platform that is neither Windows nor macOS is reported as Linux.
        return "linux";
    }
}
