using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace AiSrt.Cli;

/// <summary>
/// <c>aisrt config</c>: reads and writes the settings the way a person types them (<c>target</c>, not
/// <c>Translation:DefaultTargetLanguage</c>), with the same vocabulary as <c>--translate</c> and
/// <c>--provider</c>. It is how any switch the short commands do not cover is tuned without an editor.
///
/// The settings it edits are in the user configuration file, which is read after the
/// <c>appsettings.json</c> beside the tool, so that file is left untouched.
/// </summary>
public static class ConfigCommand
{
    /// <summary>Alias to real configuration key.</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["provider"] = "Translation:Provider",
        ["target"] = "Translation:DefaultTargetLanguage",
        ["source"] = "Translation:DefaultSourceLanguage",
        ["ocr-engine"] = "Ocr:Engine",
        ["max-cps"] = "Translation:MaxCharsPerSecond",
        ["confirm-cost-above"] = "Translation:ConfirmCostAbove",
    };

    /// <summary>
    /// A key that is not an alias passes through unchanged, so full keys such as "Ocr:Vision:Model"
    /// work too.
    /// </summary>
    public static string Resolve(string key) => Aliases.TryGetValue(key, out var fullKey) ? fullKey : key;

    public static int List()
    {
        var configuration = AppConfiguration.Load();

        Console.WriteLine("Effective settings:");
        foreach (var key in HighlightedKeys)
        {
            // This shows the effective value, after every layer including environment variables,
            // not only what the user file holds.
            Console.WriteLine($"  {key,-36} {Display(key, configuration[key]) ?? "(not set)"}");
        }

        // This is the provider the configuration selects. When none resolves, the model and key
        // lines are left out.
        var provider = TranslatorFactory.Resolve(null, configuration, NullLogger.Instance, "Translation:Provider");
        if (provider is not null)
        {
            var section = TranslatorFactory.SectionOf(provider);
            Console.WriteLine($"  {section + ":Model",-36} {configuration[section + ":Model"] ?? "(default)"}");
            // The key is only reported as found or missing; its value is never printed here.
            Console.WriteLine($"  {"(key for " + provider.Name + ")",-36} {(TranslatorFactory.IsConfigured(provider, configuration) ? "found" : "missing - run 'aisrt setup'")}");
        }

        var entries = UserConfigStore.List();
        Console.WriteLine();
        Console.WriteLine($"Set in {AppConfiguration.UserConfigPath}:");
        if (entries.Count == 0)
        {
            Console.WriteLine("  (nothing yet)");
        }

        // These are the raw file entries, shown separately from the effective values, so a value
        // overridden by an environment variable shows up as different in the two lists.
        foreach (var (key, value) in entries)
        {
            Console.WriteLine($"  {key,-36} {Display(key, value)}");
        }

        return 0;
    }

    public static int Get(string key)
    {
        var actual = Resolve(key);
        var value = AppConfiguration.Load()[actual];
        if (value is null)
        {
            Console.Error.WriteLine($"{actual} is not set.");
            return 1;
        }

        Console.WriteLine(Display(actual, value));
        return 0;
    }

    public static int Set(string key, string value)
    {
        var actual = Resolve(key);
        var configuration = AppConfiguration.Load();

        // The enumerated settings are checked against the provider list, so a typo is refused rather than picked silently.
        if (actual.Equals("Translation:Provider", StringComparison.OrdinalIgnoreCase)
            || actual.Equals("Ocr:Vision:Provider", StringComparison.OrdinalIgnoreCase))
        {
            if (!TranslatorFactory.TryParseProvider(value, configuration, out var parsed))
            {
                Console.Error.WriteLine($"Error: unknown provider '{value}'. Supported values: {TranslatorFactory.SupportedProviders(configuration)}.");
                return 1;
            }

            // The canonical provider name is stored rather than the text typed.
            value = parsed.Name;
        }
        else if (actual.EndsWith("Language", StringComparison.OrdinalIgnoreCase)
                 && actual.StartsWith("Translation:Default", StringComparison.OrdinalIgnoreCase))
        {
            // A language is a code, so a word like "french" is refused rather than written.
            if (!LanguageHelper.IsSupported(value))
            {
                Console.Error.WriteLine($"Error: '{value}' is not a language code. Expected a two-letter ISO 639-1 code (fr, es, de, ja...), optionally with a region or script (pt-BR, es-419, zh-Hant).");
                return 1;
            }

            value = LanguageHelper.Normalize(value);
        }

        try
        {
            UserConfigStore.Set(actual, value);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Error: {exception.Message}");
            return 1;
        }

        Console.WriteLine($"{actual} = {Display(actual, value)}");
        return 0;
    }

    public static int Unset(string key)
    {
        var actual = Resolve(key);
        try
        {
            if (!UserConfigStore.Unset(actual))
            {
                // Removing a key that is absent succeeds with exit code 0, so scripts can call
                // unset without checking first.
                Console.WriteLine($"{actual} was not set in {AppConfiguration.UserConfigPath}.");
                return 0;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            Console.Error.WriteLine($"Error: {exception.Message}");
            return 1;
        }

        // A global appsettings.json in the user directory, or an environment variable, may be what
        // applies instead.
        Console.WriteLine($"{actual} removed; the value from appsettings.json applies again.");
        return 0;
    }

    /// <summary>Shows where the settings are read from, in order, and which of those files exist.</summary>
    public static int Path()
    {
        Console.WriteLine($"User configuration directory: {AppConfiguration.UserDirectory}");
        Console.WriteLine("Settings read, in order (the last one wins):");
        Console.WriteLine("  built-in defaults (compiled into the executable)");
        foreach (var file in new[]
                 {
                     System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                     System.IO.Path.Combine(AppConfiguration.UserDirectory, "appsettings.json"),
                     AppConfiguration.UserConfigPath,
                 })
        {
            Console.WriteLine($"  {(File.Exists(file) ? "found  " : "absent ")} {file}");
        }

        Console.WriteLine("  then environment variables prefixed AISRT_ (AISRT_Translation__Provider=mistral)");
        return 0;
    }

    /// <summary>Keys that hold secrets are masked; the last characters are enough to recognize which one is stored.</summary>
    private static string? Display(string key, string? value)
    {
        // Only keys ending in "ApiKey" are masked, and the check ignores case.
        if (value is null || !key.EndsWith("ApiKey", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // A value of 8 characters or fewer is fully masked, because showing its last 4 would
        // reveal half of it. "sk-abcdef123456" shows as "****3456".
        return value.Length > 8 ? $"****{value[^4..]}" : "****";
    }

    /// <summary>Highlighted means "the ones a person changes".</summary>
    private static readonly string[] HighlightedKeys =
    [
        "Translation:Provider",
        "Translation:DefaultTargetLanguage",
        "Translation:DefaultSourceLanguage",
        "Translation:DetectSourceLanguage",
        "Translation:MaxCharsPerSecond",
        "Translation:ConfirmCostAbove",
        "Ocr:Engine",
        "Ocr:Vision:Provider",
        "Ocr:Vision:Model",
    ];
}
