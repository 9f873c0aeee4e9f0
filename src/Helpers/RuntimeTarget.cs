using System.Runtime.InteropServices;

namespace AiSrt.Helpers;

/// <summary>
/// The OS the running build targets — the same identifiers the release script uses
/// (scripts/release-aisrt.ps1). The guided setup and the per-OS README install examples key off this,
/// so the value the app reports and the value a user reads are always one vocabulary.
/// </summary>
public static class RuntimeTarget
{
    /// <summary>Windows, Linux or Mac.</summary>
    public static string Os =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" :
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Mac" : "Windows";
}
