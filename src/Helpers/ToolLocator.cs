namespace AiSrt.Helpers;

/// <summary>
/// Locates external command-line tools (ffmpeg, ffprobe, yt-dlp) the same way on every platform: a copy
/// bundled next to the application wins, then the tool is expected on the PATH, and finally in the
/// fallback directories the caller passes in.
/// </summary>
public static class ToolLocator
{
    /// <summary>Returns the full path of the executable, or null when the tool cannot be located.</summary>
    public static string? Find(string executableName, params string[] fallbackDirectories)
    {
        // Best: the app ships the tool itself, right next to the executable.
        string bundled = Path.Combine(AppContext.BaseDirectory, executableName);
        if (IsRunnable(bundled))
        {
            return bundled;
        }

        // PATH is searched before the caller's fallback directories, so a tool on the PATH shadows
        // them.
        return FindOnPath(executableName) ?? FindIn(executableName, fallbackDirectories);
    }

    private static string? FindIn(string executableName, string[] directories)
    {
        foreach (string directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            string candidate;
            try
            {
                candidate = Path.Combine(directory, executableName);
            }
            catch (ArgumentException)
            {
                // Catches ArgumentException in case Path.Combine rejects a malformed directory
                // entry.
                continue; // a malformed entry in the list never hides the real hits behind it
            }

            if (IsRunnable(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static string? FindOnPath(string executableName)
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        foreach (string directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Windows PATH entries may be quoted or padded; both are stripped before combining.
            string trimmed = directory.Trim().Trim('"');
            if (trimmed.Length == 0)
            {
                continue;
            }

            string candidate = Path.Combine(trimmed, executableName);
            if (IsRunnable(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// An existing file. On Unix the execute bit is deliberately NOT required.
    /// </summary>
    private static bool IsRunnable(string path)
    {
        // No execute-bit check, so a non-executable file found first still wins and later fails at
        // process start.
        if (!File.Exists(path))
        {
            return false;
        }

        return true;
    }
}
