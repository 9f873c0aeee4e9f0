using Microsoft.Extensions.Configuration;

namespace AiSrt.Helpers;

/// <summary>
/// Loads the layered configuration (appsettings.json, user settings and environment variables).
/// </summary>
public static class AppConfiguration
{
    /// <summary>Directory holding the per-user settings. Overridable with the AISRT_CONFIG_DIR environment variable.</summary>
    public static string UserDirectory
    {
        get
        {
            // Trimmed first, so a whitespace-only value counts as unset; a relative path is
            // resolved against the current directory.
            var overridden = Environment.GetEnvironmentVariable("AISRT_CONFIG_DIR")?.Trim();
            return string.IsNullOrEmpty(overridden)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AiSrt")
                : Path.GetFullPath(overridden);
        }
    }

    /// <summary>Full path of the per-user settings file (the one the 'config keep' command writes to).</summary>
    public static string UserConfigPath => Path.Combine(UserDirectory, "config.json");

    /// <summary>
    /// Later sources override earlier ones: built-in defaults (embedded) → appsettings.json → the user directory's appsettings.json
    /// → the user directory's config.json → environment variables prefixed with AISRT_. A missing file is ignored.
    /// </summary>
    public static IConfiguration Load()
    {
        var builder = new ConfigurationBuilder();

        // Built-in defaults first, so every later source (files and environment variables) can override them.
        using (var defaultsStream = typeof(AppConfiguration).Assembly.GetManifestResourceStream("AiSrt.appsettings.defaults.json"))
        {
            // If the resource is absent, the defaults layer is skipped and only the files and
            // environment supply values.
            if (defaultsStream is not null)
            {
                // The resource stream is disposed when this using block ends, but AddJsonStream
                // reads the stream only at Build(), so the content is copied into a buffer that
                // stays open.
                var buffer = new MemoryStream();
                defaultsStream.CopyTo(buffer);
                buffer.Position = 0; // AddJsonStream reads from the stream's current position to its end
                builder.AddJsonStream(buffer);
            }
        }

        return builder
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: false)
            .AddJsonFile(Path.Combine(UserDirectory, "appsettings.json"), optional: true, reloadOnChange: false)
            .AddJsonFile(UserConfigPath, optional: true, reloadOnChange: false)
            .AddEnvironmentVariables(prefix: "AISRT_")
            .Build();
    }
}
