/*
 * Runs the setup in a fixed order: provider, endpoint, API key, model, default provider, target
 * language, then a live test. Each step takes its value from SetupAnswers when one is given and
 * asks on the console otherwise, and writes it at once through UserConfigStore. The configuration
 * loaded at the start is not reloaded while answering, so presence checks and shown defaults
 * describe the state before this run. TestAsync loads it again, so its call sees what was just
 * written. A failed check returns 1, and values written by earlier steps stay saved.
 */
using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AiSrt.Cli;

/// <summary>The answers to the setup questions, given up front so the setup runs without a terminal.</summary>
public sealed record SetupAnswers(string? Provider, string? ApiKey, string? Model, string? BaseUrl, string? Target, bool SkipTest);

/// <summary>
/// The interactive configuration tool: picks the translation provider, takes its API key, makes it the
/// default, and makes one real call so a broken key is found now rather than on the first file.
/// Every answer is also a field of <see cref="SetupAnswers"/>, so the same tool runs without a terminal.
/// </summary>
public static class SetupWizard
{
    public static async Task<int> RunAsync(SetupAnswers answers, ILogger logger)
    {
        var configuration = AppConfiguration.Load();

        Console.WriteLine();
        Console.WriteLine("AiSrt setup");
        // Always the file aisrt reads and config set writes, never a file beside the executable.
        Console.WriteLine($"Settings are saved to {AppConfiguration.UserConfigPath}");
        Console.WriteLine();

        // A provider named in the answers is parsed and reported if unknown; otherwise the menu
        // asks. In both paths null means the error was already printed.
        var provider = answers.Provider is not null ? ParseOrReport(answers.Provider, configuration) : AskProvider(configuration);
        if (provider is null)
        {
            return 1;
        }

        var label = TranslatorFactory.LabelOf(provider, configuration);

        // An OpenAI-compatible profile without an address is asked for one; an address given up front replaces it.
        if (provider.Kind == TranslationProvider.OpenAiCompatible
            && ProviderProfiles.Find(provider.Name, configuration) is { } profile
            && (answers.BaseUrl is not null || string.IsNullOrWhiteSpace(profile.BaseUrl)))
        {
            // Only the prompted answer is trimmed; a BaseUrl from the answers is written as given.
            // A null or blank result from either source ends the run below.
            var address = answers.BaseUrl ?? ConsolePrompt.Prompt($"{label} endpoint" + (profile.BaseUrlHint is null ? string.Empty : $" ({profile.BaseUrlHint})") + ": ")?.Trim();
            if (string.IsNullOrWhiteSpace(address))
            {
                Console.Error.WriteLine($"Error: {label} needs its endpoint URL.");
                return 1;
            }

            // The endpoint is saved under the profile's own section before the key is asked, so it
            // survives a later failure.
            UserConfigStore.Set($"{profile.Section}:BaseUrl", address);
        }

        // When the factory names no key setting for this provider, the whole key step is skipped.
        var keyName = TranslatorFactory.ApiKeyConfigKey(provider, configuration);
        if (keyName is not null)
        {
            // Checked against the configuration loaded at the start, so a key written earlier in
            // this same run does not count.
            var present = TranslatorFactory.IsConfigured(provider, configuration);
            var key = answers.ApiKey;
            if (key is null)
            {
                if (TranslatorFactory.KeyUrlOf(provider, configuration) is { } keyUrl)
                {
                    Console.WriteLine($"Create a {label} API key at {keyUrl}");
                }

                // Enter gives an empty string. That keeps the stored key when one is present, and
                // is an error below when none is.
                key = ConsolePrompt.PromptSecret(present ? $"{label} API key (Enter keeps the current one): " : $"{label} API key: ")?.Trim();
            }

            if (!string.IsNullOrEmpty(key))
            {
                UserConfigStore.Set(keyName, key);
            }
            else if (!present)
            {
                Console.Error.WriteLine($"Error: {label} needs an API key. Run 'aisrt setup' again with the key at hand.");
                return 1;
            }
        }

        var modelKey = TranslatorFactory.SectionOf(provider) + ":Model";
        var model = answers.Model;

        // For example, an interactive run choosing an OpenAI-compatible profile that declares no
        // model, without SkipTest, makes this true, and the model question is not asked. A
        // provider of any other kind always leaves it false.
        var skip = provider.Kind == TranslationProvider.OpenAiCompatible
                   && string.IsNullOrWhiteSpace(ProviderProfiles.Find(provider.Name, configuration)?.Model)
                   && !answers.SkipTest;
        // A model from the answers skips the question. So does any provider given up front, so a
        // scripted run never blocks on the prompt.
        if (model is null && answers.Provider is null && !skip) // a scripted run keeps a model unless it asks for another
        {
            var existing = configuration[modelKey]?.Trim();
            var shown = string.IsNullOrEmpty(existing) ? "the default" : existing;
            model = ConsolePrompt.Prompt($"Model to use (Enter keeps {shown}): ")?.Trim();
        }

        if (!string.IsNullOrEmpty(model))
        {
            UserConfigStore.Set(modelKey, model);
        }

        // Written before the target is validated and before the test, so the provider becomes the
        // default even if either fails.
        UserConfigStore.Set("Translation:Provider", provider.Name);

        // A scripted run sets the provider without a target, and leaves the target alone.
        var target = answers.Target;
        if (target is null && answers.Provider is null)
        {
            // "fr" is only shown in the prompt. Enter writes nothing, so an unset target stays
            // unset.
            var existing = configuration["Translation:DefaultTargetLanguage"] ?? "fr";
            target = ConsolePrompt.Prompt($"Language to translate into by default (Enter keeps {existing}): ")?.Trim();
        }

        if (!string.IsNullOrEmpty(target))
        {
            if (!LanguageHelper.IsSupported(target))
            {
                Console.Error.WriteLine($"Error: '{target}' is not a language code. Expected a two-letter ISO 639-1 code (fr, es, de, ja...), optionally with a region or script (pt-BR, es-419, zh-Hant).");
                return 1;
            }

            // Normalized the same way as 'aisrt config set', so both commands store the same form.
            UserConfigStore.Set("Translation:DefaultTargetLanguage", LanguageHelper.Normalize(target));
        }

        // A scripted save keeps working without a network round-trip.
        var testPassed = !answers.SkipTest && await TestAsync(provider, logger);
        if (!testPassed && !answers.SkipTest)
        {
            Console.WriteLine();
            Console.WriteLine($"The settings are saved, but {label} did not answer as expected (see above).");
            Console.WriteLine($"Fix the setting it names and run 'aisrt setup' again, or check with 'aisrt config list'.");
            return 1;
        }

        Console.WriteLine();
        Console.WriteLine($"Done. {label} is now the default provider.");
        Console.WriteLine("Try it:  aisrt \"movie.mkv\"      (or a .srt file, or a whole folder)");
        return 0;
    }

    private static ProviderChoice? ParseOrReport(string name, IConfiguration configuration)
    {
        if (TranslatorFactory.TryParseProvider(name, configuration, out var parsed))
        {
            return parsed;
        }

        Console.Error.WriteLine($"Error: unknown provider '{name}'. Supported values: {TranslatorFactory.SupportedProviders(configuration)}.");
        return null;
    }

    /// <summary>Lists the built-in providers and the OpenAI-compatible profiles the user declared, and asks for one.</summary>
    private static ProviderChoice? AskProvider(IConfiguration configuration)
    {
        var names = TranslatorFactory.AllProviderNames(configuration).ToList();
        // Resolved with a null logger so that the current provider shows up as a marker and a
        // default, and may be null.
        var current = TranslatorFactory.Resolve(null, configuration, NullLogger.Instance, "Translation:Provider");

        Console.WriteLine("Translation providers:");
        for (var index = 0; index < names.Count; index++)
        {
            var name = names[index];
            TranslatorFactory.TryParseProvider(name, configuration, out var choice);

            var label = TranslatorFactory.LabelOf(choice, configuration);
            // "configured" is added only for key-based providers, since a local one never needs a
            // key.
            var kind = TranslatorFactory.IsLocal(choice, configuration) ? "local, free, no key" : "API key";
            if (TranslatorFactory.IsConfigured(choice, configuration) && !TranslatorFactory.IsLocal(choice, configuration))
            {
                kind += ", configured";
            }

            var marker = current?.Name == choice.Name ? " (current)" : string.Empty;
            Console.WriteLine($"  {index + 1,2}. {name,-11} {label,-18} [{kind}]{marker}");
        }

        Console.WriteLine("Any other OpenAI-compatible server can be added under \"Providers\" in the configuration (see README).");
        Console.WriteLine();

        var answer = ConsolePrompt.Prompt(
            $"Provider (number or name){(current is null ? string.Empty : $" [{current.Name}]")}: ")?.Trim();

        if (answer is null)
        {
            Console.Error.WriteLine("Error: no answer on stdin. Use 'aisrt setup --provider <name>' in a script.");
            return null;
        }

        // Enter with a current provider keeps it. Without one, the empty answer goes on to
        // ParseOrReport and is reported as unknown.
        if (answer.Length == 0 && current is not null)
        {
            return current;
        }

        // A number picks from the menu: with three names, "2" becomes names[1]. "0" or "4" fall
        // through and are parsed as a name.
        if (int.TryParse(answer, out var number) && number >= 1 && number <= names.Count)
        {
            answer = names[number - 1];
        }

        return ParseOrReport(answer, configuration);
    }

    /// <summary>Makes one real call; a failure is logged and reported as <c>false</c>.</summary>
    private static async Task<bool> TestAsync(ProviderChoice choice, ILogger logger)
    {
        Console.WriteLine();

        var configuration = AppConfiguration.Load();
        var setup = TranslatorFactory.Create(choice, configuration, logger, false);
        try
        {
            // The factory returning no setup counts as a failed test, with nothing to dispose.
            if (setup is null)
            {
                return false;
            }

            try
            {
                await setup.Translator.PreflightAsync(CancellationToken.None);
                return true;
            }
            catch (TranslationProviderException exception)
            {
                logger.LogError("{Message}", exception.Message);
                return false;
            }
        }
        finally
        {
            setup?.Dispose();
        }
    }
}
