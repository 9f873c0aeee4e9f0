using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace AiSrt.Helpers;

/// <summary>
/// Typed access to the layered configuration (appsettings.json sections).
/// Every read falls back to a safe default when the value is missing or malformed.
/// Command-line options still take precedence - read the config first, then let the options override it.
/// </summary>
public static class ConfigurationExtensions
{
    /// <summary>Reads a boolean setting, accepting "true"/"false" case-insensitively.</summary>
    public static bool GetBool(this IConfiguration configuration, string key, bool fallback) =>
        Read(configuration, key, fallback, bool.TryParse);

    /// <summary>Reads an integral setting, also accepting a leading sign and surrounding whitespace; "7" and "+7" are the same value.</summary>
    public static int GetInt(this IConfiguration configuration, string key, int fallback) =>
        Read(configuration, key, fallback, (string s, out int value) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value));

    /// <summary>Reads a floating-point setting using the invariant culture ('.' as decimal separator), accepting scientific notation like "1e2".</summary>
    public static double GetDouble(this IConfiguration configuration, string key, double fallback) =>
        Read(configuration, key, fallback, (string s, out double value) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value));

    /// <summary>Reads a prompt template setting and falls back when it is missing or blank.</summary>
    public static string GetPrompt(this IConfiguration configuration, string key, string fallback)
    {
        // A whitespace-only value is treated the same as a missing one.
        var value = configuration[key]?.Trim();
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    /// <summary>Builds a prompt from a configuration template and falls back to the code default when the template is missing or malformed.</summary>
    public static string FormatPrompt(this IConfiguration configuration, string key, string fallback, params object[] args)
    {
        var template = configuration.GetPrompt(key, fallback);

        try
        {
            // This throws FormatException on unbalanced braces or on a placeholder index with no
            // matching argument, e.g. "{2}" with two args.
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            Console.Error.WriteLine($"Warning: the prompt '{key}' does not format (check its {{0}}, {{1}}... and braces). Using the built-in one.");
            // The fallback is formatted with the same args and is not guarded, so a malformed
            // fallback throws from here.
            return string.Format(CultureInfo.InvariantCulture, fallback, args);
        }
    }

    /// <summary>
    /// A custom delegate is used because Func&lt;&gt; cannot declare an out parameter, and the
    /// TryParse methods need one.
    /// </summary>
    private delegate bool TryParse<T>(string text, out T value);

    private static T Read<T>(IConfiguration configuration, string key, T fallback, TryParse<T> tryParse)
    {
        var text = configuration[key];
        // A blank value returns the fallback silently; only text that fails to parse produces a
        // warning.
        if (string.IsNullOrWhiteSpace(text))
            return fallback;

        if (tryParse(text, out var value))
            return value;

        // Invariant formatting keeps the fallback printed with '.', e.g. "Using 0.5." whatever the
        // current culture is.
        Console.Error.WriteLine(FormattableString.Invariant($"Warning: invalid value for '{key}' in appsettings.json ('{text}'). Using {fallback}."));
        return fallback;
    }
}
