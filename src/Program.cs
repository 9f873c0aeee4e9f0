/*
 * Entry point of the command-line tool. It declares the root command with its arguments and
 * options plus the `setup` and `config` subcommands, then parses `args` and runs the chosen
 * action. The root action starts an update check in the background and answers the two listing
 * flags. It then expands the inputs, picks one run mode and validates the option combinations
 * before it hands a `RunPlan` to `BatchRunner` for either a one-shot run or a watch loop. The
 * update notice appears before processing if the check finishes within a short grace period,
 * otherwise after the batch. The console output encoding is switched to UTF-8 at the start and
 * restored in a `finally` block once invocation ends.
 */
using System.CommandLine;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using AiSrt.Cli;
using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using AiSrt.Workflows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AiSrt;

internal class Program
{
    /// <summary>
    /// Longest wait for the update check before processing starts: 1.5 seconds. It is used only
    /// while prompts are interactive; otherwise the grace is zero.
    /// </summary>
    private static readonly TimeSpan NoticeGraceDelay = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Returns the exit code of whichever action ran: 0 after a listing or a successful run, 1 on
    /// an input or validation error, otherwise the code from the batch or the subcommand.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Switched before anything prints, so messages and language names with non-ASCII
        // characters render. The returned value is null when nothing was changed, and the
        // `finally` below restores it.
        var previousEncoding = UseUtf8Console();

        // ZeroOrMore lets `--languages` and `--providers` run without any file. An empty list is
        // rejected later in the action, and only on the processing path.
        var inputsArgument = new Argument<string[]>("files")
        {
            Description = "Videos, subtitle files (.srt, .ass, .vtt...), folders or wildcards. "
                          + "A video without --extract or --transcribe gets subtitles in the -t language "
                          + "by whatever route works: existing track, OCR or whisper",
            Arity = ArgumentArity.ZeroOrMore
        };

        // Comma-separated text that `TryParseLanguages` splits, validates and deduplicates. When
        // it is empty, `DefaultTarget` supplies the language.
        var targetOption = new Option<string>("--target", "-t")
        {
            Description = "Target language(s), comma-separated: fr, es, pt-BR, zh-Hant... "
                          + "[default: Translation:DefaultTargetLanguage, fr]"
        };

        var sourceOption = new Option<string>("--source", "-s")
        {
            Description = "Source language [default: detected - from the file name, the track, or the text itself]"
        };

        var languagesOption = new Option<bool>("--languages", "-l")
        {
            Description = "Show all supported languages"
        };

        var providersOption = new Option<bool>("--providers")
        {
            Description = "List the translation providers and whether each one is ready to use"
        };

        var extractOption = new Option<bool>("--extract", "-ex")
        {
            Description = "Extract subtitle tracks from a video file using ffmpeg. "
                          + "Image-based PGS tracks are read with OCR (tesseract or a vision model)"
        };

        var streamsOption = new Option<bool>("--streams", "-st")
        {
            Description = "List subtitle streams in a video file without extracting"
        };

        var transcribeOption = new Option<bool>("--transcribe", "-tr")
        {
            Description = "Transcribe audio from a video file to .srt using whisper.cpp"
        };

        var providerOption = new Option<string>("--provider", "-p")
        {
            Description = $"Translation backend: {TranslatorFactory.NativeProviderNames}, "
                          + "or any OpenAI-compatible one (mistral, deepseek, groq, openrouter, azure, lmstudio... "
                          + "see --providers). Overrides \"Translation:Provider\""
        };

        // Declared as a string rather than an int so that 'all' can be accepted.
        // `StreamSelection.TryParse` in `ValidateOptions` turns it into a selection.
        var streamOption = new Option<string>("--stream")
        {
            Description = "Subtitle stream index to use, or 'all' with --extract. "
                          + "Skips the interactive prompt. Not to be confused with --streams, which only lists them"
        };

        var translateToOption = new Option<string>("--translate-to", "-tt")
        {
            Description = "With --extract / --transcribe: translate the produced .srt into these languages "
                          + "(comma-separated) without asking"
        };

        var modelOption = new Option<string>("--model", "-m")
        {
            Description = $"Whisper model for a transcription ({WhisperService.SupportedModels}). "
                          + "Skips the interactive prompt"
        };

        var audioLanguageOption = new Option<string>("--audio-language", "-al")
        {
            Description = "Language spoken in the video, for a transcription "
                          + "[default: detected by whisper]. "
                          + "Needs a multilingual model for anything but English"
        };

        // The action calls `ConsolePrompt.DisableInteractivePrompts` when this flag or `--watch`
        // is set.
        var nonInteractiveOption = new Option<bool>("--non-interactive", "-ni")
        {
            Description = "Never read from stdin: every question takes its default, "
                          + "and Ctrl+C stops without asking for confirmation"
        };

        var recursiveOption = new Option<bool>("--recursive", "-r")
        {
            Description = "With a folder: include its subfolders"
        };

        var watchOption = new Option<bool>("--watch", "-w")
        {
            Description = "Keep watching the given folder(s) and process every new video or "
                          + "subtitle file that appears (implies --non-interactive)"
        };

        // Defaults to 60 seconds. The action clamps it to at least 5, so `--watch-interval 0` or a
        // negative value scans every 5 seconds.
        var watchIntervalOption = new Option<int>("--watch-interval")
        {
            Description = "With --watch: seconds between two scans",
            DefaultValueFactory = _ => 60
        };

        var muxOption = new Option<bool>("--mux")
        {
            Description = "Add the subtitles produced to a copy of the video "
                          + "(movie.aisrt.mkv), tagged with their language"
        };

        // Hidden from help, but it is still parsed and passed on as
        // `TranslationSettings.Biblical`.
        var biblicalOption = new Option<bool>("--biblical", "-b") { Hidden = true };

        var glossaryOption = new Option<string>("--glossary", "-g")
        {
            Description = "Glossary file of terms to translate consistently "
                          + "[default: <name>.glossary.txt or aisrt-glossary.txt in the folder or its parents]"
        };

        var condenseOption = new Option<bool>("--condense")
        {
            Description = "Shorten the translated subtitles that are too fast to read "
                          + "(above Translation:MaxCharsPerSecond)"
        };

        var toSrtOption = new Option<bool>("--to-srt")
        {
            Description = "Translate an .ass/.ssa file into a plain .srt instead of an .ass that keeps its styles"
        };

        var yesOption = new Option<bool>("--yes", "-y")
        {
            Description = "Answer yes to the cost confirmation"
        };

        // Positional inputs, every option and the two subcommands all hang off this root. The
        // subcommands declare their own options, so a flag such as `-p` is resolved per command.
        var rootCommand = new RootCommand(
            "AiSrt - AI subtitles: translate any subtitle file, extract the tracks of a video (OCR included), or transcribe its audio")
        {
            inputsArgument,
            targetOption,
            sourceOption,
            languagesOption,
            providersOption,
            extractOption,
            streamsOption,
            transcribeOption,
            providerOption,
            streamOption,
            translateToOption,
            modelOption,
            audioLanguageOption,
            nonInteractiveOption,
            recursiveOption,
            watchOption,
            watchIntervalOption,
            muxOption,
            glossaryOption,
            condenseOption,
            toSrtOption,
            yesOption,
            biblicalOption,
            CreateSetupCommand(),
            CreateConfigCommand()
        };

        rootCommand.SetAction(async (parseResult, ct) =>
        {
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
            // Started without an await and with `CancellationToken.None`, so it runs alongside the
            // work and is not cancelled by Ctrl+C. Its result is awaited only inside
            // `DisplayUpdateNoticeAsync`.
            var updateCheck = UpdateCheckService.CheckForUpdateAsync(
                currentVersion, CancellationToken.None,
                ResolveUpdateEndpoint());
            var watching = parseResult.GetValue(watchOption);

            // Called before `ConsolePrompt.IsInteractive` is read on the next line to choose the
            // notice grace.
            if (parseResult.GetValue(nonInteractiveOption) || watching)
                ConsolePrompt.DisableInteractivePrompts();

            // With a zero grace, a notice is printed only if the check has already completed when
            // it is asked for.
            var noticeGrace = ConsolePrompt.IsInteractive ? NoticeGraceDelay : TimeSpan.Zero;

            // Every early return goes through this helper, so the listing and error paths still
            // give the update notice its chance before exiting.
            async Task<int> NoticeThenReturnAsync(int exitCode)
            {
                await DisplayUpdateNoticeAsync(updateCheck, currentVersion, noticeGrace);
                return exitCode;
            }

            // Handled before the configuration is loaded and before the banner, because the
            // language table needs neither.
            if (parseResult.GetValue(languagesOption))
            {
                Console.WriteLine(LanguageHelper.GetSupportedLanguagesTable());
                return await NoticeThenReturnAsync(0);
            }

            // Everything from `--providers` onward depends on the loaded configuration, including
            // provider parsing and the default target.
            var configuration = AppConfiguration.Load();

            if (parseResult.GetValue(providersOption))
            {
                PrintProviders(configuration);
                return await NoticeThenReturnAsync(0);
            }

            // Printed only on the processing path, never for the two listings above.
            DisplayBanner(currentVersion);

            var files = parseResult.GetValue(inputsArgument) ?? [];
            if (files.Length == 0)
            {
                await Console.Error.WriteLineAsync("Error: a file path is required.");
                await Console.Error.WriteLineAsync(
                    "Usage: aisrt <file|folder> [options]   -   first time? run: aisrt setup");
                await Console.Error.WriteLineAsync("Use --help for more information.");
                return await NoticeThenReturnAsync(1);
            }

            var recursive = parseResult.GetValue(recursiveOption);
            // The expansion result feeds the rest of the action: `Files` for a one-shot run,
            // `Directories` for watching, `Missing` for errors, and `Scanned` for the batch.
            var expanded = InputExpander.Expand(files, recursive);

            foreach (var missing in expanded.Missing)
                await Console.Error.WriteLineAsync($"Error: file not found: {Path.GetFullPath(missing)}");

            // Every missing path has already been reported above; any of them stops the run with
            // exit code 1 before validation.
            if (expanded.Missing.Count > 0)
                return await NoticeThenReturnAsync(1);

            var streams = parseResult.GetValue(streamsOption);
            var transcribe = parseResult.GetValue(transcribeOption);
            var extract = parseResult.GetValue(extractOption);
            // Counts the mode flags given. More than one is allowed, but the count lets error
            // messages name the one that won.
            var selectedModes = (streams ? 1 : 0) + (transcribe ? 1 : 0) + (extract ? 1 : 0);

            // Precedence is streams, then transcribe, then extract, then plain translation. For
            // example, `--extract --transcribe` runs Transcribe, and OverridingMode becomes
            // "--transcribe".
            var mode = streams ? RunMode.Streams
                : transcribe ? RunMode.Transcribe
                : extract ? RunMode.Extract
                : RunMode.Translate;

            // Null means no mode flag was given, which is the ordinary translate route that
            // decides per file.
            string? modeName = streams ? "--streams" : transcribe ? "--transcribe" : extract ? "--extract" : null;

            // Naming a provider is how you get something that is not the one configured,
            // so it wins over Translation:Provider and the rest of the chain.
            var providerText = parseResult.GetValue(providerOption);
            // Stays null without `--provider`, leaving the choice to the configuration.
            ProviderChoice? providerOverride = null;

            if (!string.IsNullOrWhiteSpace(providerText))
            {
                // The configuration is passed in so that providers described there can also be
                // accepted by name. An unknown name lists the supported values and exits with 1.
                if (!TranslatorFactory.TryParseProvider(providerText, configuration, out var parsedProvider))
                {
                    await Console.Error.WriteLineAsync(
                        $"Error: unknown provider '{providerText}'. " +
                        $"Supported values: {TranslatorFactory.SupportedProviders(configuration)}.");

                    return await NoticeThenReturnAsync(1);
                }

                providerOverride = parsedProvider;
            }

            // Only matters in Translate mode, where a video among the inputs makes the media-only
            // options (`--stream`, `--model`, `--mux`...) valid.
            var anyMedia = expanded.Files.Any(f => InputFileClassifier.Classify(f) == InputFileKind.Media);

            // Every text value is trimmed. The audio language becomes null when empty. Otherwise
            // an auto-detect value is kept as given, any other value is reduced by
            // `LanguageHelper.BaseCode`, and the result is lowercased.
            var options = new OptionValues
            {
                Mode = mode,
                MediaModeName = modeName,
                OverridingMode = selectedModes > 1 ? modeName : null,
                AnyMedia = anyMedia,
                Target = parseResult.GetValue(targetOption)?.Trim(),
                Source = parseResult.GetValue(sourceOption)?.Trim(),
                StreamValue = parseResult.GetValue(streamOption),
                TranslateTo = parseResult.GetValue(translateToOption)?.Trim(),
                WhisperModel = parseResult.GetValue(modelOption)?.Trim(),
                AudioLanguage = parseResult.GetValue(audioLanguageOption)?.Trim() is { Length: > 0 } audioLanguage
                    ? (WhisperService.IsAutoDetect(audioLanguage) ? audioLanguage : LanguageHelper.BaseCode(audioLanguage)).ToLowerInvariant()
                    : null,
                Mux = parseResult.GetValue(muxOption),
                Watch = watching,
                HasDirectories = expanded.Directories.Count > 0
            };

            // `ValidateOptions` prints its own error message. On failure this only returns 1.
            if (!ValidateOptions(options, out var validated))
                return await NoticeThenReturnAsync(1);

            // A watch may start with an empty folder, since it handles files that appear later. A
            // one-shot run with nothing to process exits with 0, not as an error.
            if (expanded.Files.Count == 0 && !watching)
            {
                Console.WriteLine("No video or subtitle file found to process.");
                return await NoticeThenReturnAsync(0);
            }

            // With no `--target`, the single default from `DefaultTarget` is used.
            var targetsToUse = validated.Targets.Count > 0
                ? validated.Targets
                : [DefaultTarget(configuration)];

            // The same provider override goes into both the translation and the media settings, so
            // translations made after an extraction or a transcription use the named provider too.
            var plan = new RunPlan
            {
                Mode = mode,
                Targets = targetsToUse,
                TranslateTo = validated.TranslateTo,
                ExplicitSource = validated.Source,
                Translation = new TranslationSettings
                {
                    ProviderOverride = providerOverride,
                    Biblical = parseResult.GetValue(biblicalOption),
                    GlossaryPath = parseResult.GetValue(glossaryOption),
                    Condense = parseResult.GetValue(condenseOption),
                    ToSrt = parseResult.GetValue(toSrtOption),
                    AssumeYes = parseResult.GetValue(yesOption)
                },
                Media = new MediaSettings
                {
                    StreamSelection = validated.StreamSelection,
                    WhisperModel = options.WhisperModel,
                    AudioLanguage = options.AudioLanguage,
                    ProviderOverride = providerOverride,
                    Mux = options.Mux
                }
            };

            // Printed here, before processing, when the check finished within the grace. `shown`
            // records this so the notice is not printed again after the batch.
            var shown = await DisplayUpdateNoticeAsync(updateCheck, currentVersion, noticeGrace);

            // Disposed when the action returns, which is after the batch or the watch has ended.
            using var loggerFactory = CreateLoggerFactory();
            var logger = loggerFactory.CreateLogger("AiSrt");
            using var batch = new BatchRunner(logger, configuration, plan);

            int code;
            // The watch loop works on the expanded folders and receives no `ct` in this call. The
            // one-shot run receives the files, the scan information and the cancellation token.
            if (watching)
                code = await batch.WatchAsync(expanded.Directories, recursive,
                    TimeSpan.FromSeconds(Math.Max(5, parseResult.GetValue(watchIntervalOption))));
            else
                code = await batch.RunAsync(expanded.Files, expanded.Scanned, ct);

            // A newer release may land while the batch runs, and the notice needs to follow the result.
            if (!shown && code != 2)
                await DisplayUpdateNoticeAsync(updateCheck, currentVersion, grace: TimeSpan.Zero);

            // This is the code of the batch itself; the notice printed above does not change it.
            return code;
        });

        var invocationConfiguration = new InvocationConfiguration
        {
            // Each processing already waits for ffmpeg / whisper.cpp to exit, after killing the
            // whole process tree on a hard cancel. Draining an already finished process only added
            // five seconds to every Ctrl+C.
            ProcessTerminationTimeout = null
        };

        try
        {
            // Parse errors and `--help` are handled by System.CommandLine inside `InvokeAsync`,
            // which then returns their exit code.
            return await rootCommand.Parse(args).InvokeAsync(invocationConfiguration);
        }
        finally
        {
            // Runs even if invocation throws, so the console gets its original encoding back on
            // every exit path.
            RestoreConsoleEncoding(previousEncoding);
        }
    }

    /// <summary>
    /// The default is the configuration file (Translation:DefaultTargetLanguage),
    /// then French.
    /// </summary>
    private static string DefaultTarget(IConfiguration configuration)
    {
        var fromSettings = configuration["Translation:DefaultTargetLanguage"]?.Trim();

        // A missing, blank or unsupported setting falls back to "fr" without any message; a
        // supported one is normalized before use.
        return fromSettings is { Length: > 0 } && LanguageHelper.IsSupported(fromSettings)
            ? LanguageHelper.Normalize(fromSettings)
            : "fr";
    }

    /// <summary>
    /// Builds `aisrt setup`. Its options are separate objects from the root ones, so `--model` and
    /// `-t` here feed the wizard rather than a translation run.
    /// </summary>
    private static Command CreateSetupCommand()
    {
        var providerOption = new Option<string>("--provider", "-p")
        {
            Description = "Provider to use (see aisrt --providers)"
        };

        var apiKeyOption = new Option<string>("--api-key")
        {
            Description = "Its API key (prefer typing it at the prompt: "
                          + "a key on a command line lands in the shell history)"
        };

        var modelOption = new Option<string>("--model", "-m")
        {
            Description = "Model to request"
        };

        var baseUrlOption = new Option<string>("--base-url")
        {
            Description = "Endpoint, for Azure OpenAI or a custom server"
        };

        var targetOption = new Option<string>("--target", "-t")
        {
            Description = "Default target language"
        };

        var noTestOption = new Option<bool>("--no-test")
        {
            Description = "Save without checking that the provider answers"
        };

        var setup = new Command("setup",
            "Choose a translation provider, store its API key and check that it works");

        setup.Add(providerOption);
        setup.Add(apiKeyOption);
        setup.Add(modelOption);
        setup.Add(baseUrlOption);
        setup.Add(targetOption);
        setup.Add(noTestOption);

        // Text answers are trimmed, and options not given stay null for `SetupWizard` to handle.
        // The cancellation token is not used.
        setup.SetAction(async (ParseResult parseResult, CancellationToken _) =>
        {
            using var loggerFactory = CreateLoggerFactory();

            try
            {
                return await SetupWizard.RunAsync(
                    new SetupAnswers(
                        parseResult.GetValue(providerOption)?.Trim(),
                        parseResult.GetValue(apiKeyOption)?.Trim(),
                        parseResult.GetValue(modelOption)?.Trim(),
                        parseResult.GetValue(baseUrlOption)?.Trim(),
                        parseResult.GetValue(targetOption)?.Trim(),
                        parseResult.GetValue(noTestOption)),
                    loggerFactory.CreateLogger("AiSrt"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Only these three exception types become a one-line message and exit code 1; any
                // other exception propagates out of the action.
                await Console.Error.WriteLineAsync($"Error: {ex.Message}");
                return 1;
            }
        });

        return setup;
    }

    /// <summary>
    /// Builds `aisrt config` with its five subcommands, each of which delegates to `ConfigCommand`.
    /// </summary>
    private static Command CreateConfigCommand()
    {
        var keyArgument = new Argument<string>("key")
        {
            Description = "Configuration key (Translation:Provider) or a short name: "
                          + "provider, target, source, ocr-engine, max-cps, confirm-cost-above"
        };

        // Separate `Argument` instances are made for `get`, `set` and `unset`, each with the same
        // description, so every subcommand gets its own "key" argument.
        var setKey = new Argument<string>("key") { Description = keyArgument.Description };
        var unsetKey = new Argument<string>("key") { Description = keyArgument.Description };

        var valueArgument = new Argument<string>("value")
        {
            Description = "Value to store"
        };

        var list = new Command("list", "Show the effective settings and what the user file overrides");
        // Both `config list` and a bare `config` call `ConfigCommand.List`.
        list.SetAction(_ => ConfigCommand.List());

        var get = new Command("get", "Print the effective value of a key");
        get.Add(keyArgument);
        get.SetAction(parseResult => ConfigCommand.Get(parseResult.GetValue(keyArgument)));

        var set = new Command("set", "Store a value in the user configuration file");
        set.Add(setKey);
        set.Add(valueArgument);
        set.SetAction(parseResult => ConfigCommand.Set(
            parseResult.GetValue(setKey), parseResult.GetValue(valueArgument)));

        var unset = new Command("unset", "Remove a value from the user configuration file");
        unset.Add(unsetKey);
        unset.SetAction(parseResult => ConfigCommand.Unset(parseResult.GetValue(unsetKey)));

        var path = new Command("path", "Show where the settings are read from");
        path.SetAction(_ => ConfigCommand.Path());

        var config = new Command("config", "Read or change the settings without editing appsettings.json");
        config.Add(list);
        config.Add(get);
        config.Add(set);
        config.Add(unset);
        config.Add(path);

        // `aisrt config` on its own shows the settings, like `git config` would with --list
        config.SetAction(_ => ConfigCommand.List());

        return config;
    }

    private static void PrintProviders(IConfiguration configuration)
    {
        // Resolves the provider that the configuration picks without any override, so it can be
        // marked as the default. When it resolves to null, no line gets the marker.
        var configured = TranslatorFactory.Resolve(null, configuration, NullLogger.Instance,
            "Translation:Provider");

        Console.WriteLine("Translation providers (use with --provider, or set once with: aisrt setup):");
        Console.WriteLine();

        foreach (var name in TranslatorFactory.AllProviderNames(configuration))
        {
            TranslatorFactory.TryParseProvider(name, configuration, out var provider);

            // The local check comes first, so a local provider reads "local, no key" even when a
            // key is configured. Otherwise the status depends on `IsConfigured`.
            var status = TranslatorFactory.IsLocal(provider, configuration) ? "local, no key"
                : TranslatorFactory.IsConfigured(provider, configuration) ? "ready"
                : "no key yet";

            // The default is matched by provider `Name`; the null-conditional keeps this working
            // when nothing is configured.
            var marker = configured?.Name == provider.Name ? "  <- default" : string.Empty;

            // Fixed-width columns: the name is padded to 11 characters and the label to 18, so the
            // statuses line up.
            Console.WriteLine($"  {name,-11} {TranslatorFactory.LabelOf(provider, configuration),-18} {status}{marker}");
        }

        Console.WriteLine();
        Console.WriteLine("Any other OpenAI-compatible API works too: describe it under \"Providers\" in the configuration");
        Console.WriteLine("(BaseUrl, Model, ApiKeyEnv) and use its name with --provider.");
    }

    /// <summary>
    /// Prints the version header. The rule under it is as long as the longer of the title and the
    /// credit line.
    /// </summary>
    private static void DisplayBanner(string version)
    {
        var title = $"=== AiSrt v{version} ===";
        var credit = "Free tool by CalbeRo - visit https://calbero.com";

        Console.WriteLine();
        Console.WriteLine(title);
        Console.WriteLine(credit);
        Console.WriteLine(new string('=', Math.Max(title.Length, credit.Length)));
        Console.WriteLine();
    }

    /// <summary>
    /// Returns null to use the default endpoint, "off" to pass that word on unchanged, or a
    /// validated absolute URL. An invalid value prints a warning and falls back to null.
    /// </summary>
    private static string? ResolveUpdateEndpoint()
    {
        var raw = Environment.GetEnvironmentVariable("AISRT_UPDATE_ENDPOINT")?.Trim();

        if (string.IsNullOrEmpty(raw))
            return null;

        // Matched case-insensitively, so "OFF" also returns the lowercase "off".
        if (raw.Equals("off", StringComparison.OrdinalIgnoreCase))
            return "off";

        // Rejects anything that is not absolute http or https, as well as any URL carrying a query
        // string or a fragment.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            Console.Error.WriteLine("Warning: ignoring AISRT_UPDATE_ENDPOINT, " +
                                    $"'{raw}' is not a plain absolute http(s) URL (no query string, no fragment).");
            return null;
        }

        // Announced on stdout, so a redirected update check shows up in every run that goes
        // through the action.
        Console.WriteLine($"Update check pointed at {uri.AbsoluteUri} by AISRT_UPDATE_ENDPOINT.");
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns true only when a notice was printed. With a 1.5 s grace, a check that completes
    /// after 0.8 s is shown at once; one still running at 1.5 s returns false, and the action tries
    /// again after the batch with no wait.
    /// </summary>
    private static async Task<bool> DisplayUpdateNoticeAsync(Task<UpdateCheckResult?> check, string currentVersion,
        TimeSpan grace)
    {
        // No point keeping the process alive for a notice that would only be printed
        // after the file has been written.
        if (!check.IsCompleted)
        {
            // `Task.WhenAny` returns whichever task ends first; comparing references tells whether
            // the check beat the delay.
            var notReady = grace == TimeSpan.Zero
                           || !ReferenceEquals(await Task.WhenAny(check, Task.Delay(grace)), check);

            if (notReady)
                return false;
        }

        // At this point the check has completed, so this await does not block.
        var result = await check;

        // A null result, no newer version, or a blank version number means nothing is printed.
        if (result is not { UpdateAvailable: true } || string.IsNullOrWhiteSpace(result.LatestVersion))
            return false;

        // Only https URLs are displayed; other schemes and malformed values become null and are
        // left out.
        var siteUrl = AsHttpsUrl(result.BlogPageUrl);
        var installUrl = AsHttpsUrl(result.DownloadUrl);

        var lines = new List<string> { $"A new version {result.LatestVersion} is available (you have {currentVersion})." };

        if (siteUrl is not null)
            lines.Add($"Details:  {siteUrl}");

        if (installUrl is not null)
            lines.Add($"Download: {installUrl}");

        // When neither URL is usable, a fixed download line is printed instead, so the notice
        // always says where to go.
        if (siteUrl is null && installUrl is null)
            lines.Add("Download: https://calbero.com");

        // The star rule matches the longest line but is capped at 120 characters.
        var banner = new string('*', Math.Min(lines.Max(l => l.Length), 120));

        Console.WriteLine();
        Console.WriteLine(banner);
        lines.ForEach(Console.WriteLine);
        Console.WriteLine(banner);
        Console.WriteLine();

        return true;
    }

    /// <summary>
    /// Returns the normalized absolute form of an https URL, and null for anything else, including
    /// null input.
    /// </summary>
    private static string? AsHttpsUrl(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.AbsoluteUri
            : null;

    /// <summary>
    /// Each call builds a new factory; both callers dispose it with `using`.
    /// </summary>
    private static ILoggerFactory CreateLoggerFactory()
    {
        return LoggerFactory.Create(builder =>
        {
            // The provider threshold and the minimum level are both set to Information, so Debug
            // and Trace messages are dropped.
            builder.AddProvider(new ConsoleLineLoggerProvider(LogLevel.Information));
            builder.SetMinimumLevel(LogLevel.Information);
        });
    }

    /// <summary>
    /// Leaves the encoding alone when both stdout and stderr are redirected. The previous encoding
    /// is returned only when it was actually changed.
    /// </summary>
    private static Encoding? UseUtf8Console()
    {
        if (Console.IsOutputRedirected && Console.IsErrorRedirected)
            return null;

        try
        {
            var previous = Console.OutputEncoding;

            // A console that is already UTF-8 returns null, so there is nothing to restore later.
            if (previous.CodePage == Encoding.UTF8.CodePage)
                return null;

            Console.OutputEncoding = Encoding.UTF8;
            return previous;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A console that refuses the change keeps its encoding, and the run continues with
            // nothing to restore.
            return null;
        }
    }

    /// <summary>
    /// A null argument means the encoding was never changed.
    /// </summary>
    private static void RestoreConsoleEncoding(Encoding? previous)
    {
        if (previous is null)
            return;

        try
        {
            Console.OutputEncoding = previous;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The console encoding is restored on a best-effort basis during shutdown.
        }
    }

    /// <summary>
    /// Holds the raw values, trimmed, that `ValidateOptions` needs. `MediaModeName` is the winning
    /// mode flag or null. `OverridingMode` is set only when more than one mode flag was given.
    /// </summary>
    private sealed record OptionValues
    {
        public required RunMode Mode { get; init; }
        public string? MediaModeName { get; init; }
        public string? OverridingMode { get; init; }
        public bool AnyMedia { get; init; }
        public string? Target { get; init; }
        public string? Source { get; init; }
        public string? StreamValue { get; init; }
        public string? TranslateTo { get; init; }
        public string? WhisperModel { get; init; }
        public string? AudioLanguage { get; init; }
        public bool Mux { get; init; }
        public bool Watch { get; init; }
        public bool HasDirectories { get; init; }
    }

    /// <summary>
    /// Validation output: normalized, deduplicated target and translate-to lists, the normalized
    /// source, and the parsed stream selection.
    /// </summary>
    private sealed record ValidatedOptions(
        IReadOnlyList<string> Targets,
        IReadOnlyList<string> TranslateTo,
        string? Source,
        StreamSelection? StreamSelection);

    /// <summary>
    /// Checks run in a fixed order. The first failure prints one error to stderr and returns false,
    /// so a run reports at most one option error.
    /// </summary>
    private static bool ValidateOptions(OptionValues values, out ValidatedOptions validated)
    {
        // Assigned up front because an out parameter must be set on every return path, including
        // the early `false` ones.
        validated = new ValidatedOptions([], [], null, null);

        var extract = values.Mode == RunMode.Extract;
        var transcribe = values.Mode == RunMode.Transcribe;

        // A video, a folder or a watch goes to the ordinary workflow, which decides the route for each file.
        var ordinaryMedia = values.Mode == RunMode.Translate
                            && (values.AnyMedia || values.HasDirectories || values.Watch);

        // Either empty or a sentence appended to errors. For example, `--extract --transcribe
        // --stream 2` ends its error with " --transcribe was also given and takes precedence."
        var multipleModes = values.OverridingMode is null
            ? string.Empty
            : $" {values.OverridingMode} was also given and takes precedence.";

        StreamSelection? streamSelection = null;

        if (values.StreamValue is not null)
        {
            if (!(extract || ordinaryMedia))
            {
                Console.Error.WriteLine("Error: --stream only applies to a video, with --extract or without any "
                                        + $"mode flag.{multipleModes} To list the streams of a video, use --streams.");
                return false;
            }

            // Outside extract, a selection without an index ('all') is rejected, so the ordinary
            // workflow only accepts a single stream index. The error text differs by mode.
            if (!StreamSelection.TryParse(values.StreamValue, out var selection)
                || (!extract && selection.Index is null))
            {
                Console.Error.WriteLine(extract
                    ? $"Error: invalid --stream value '{values.StreamValue}'. Expected a stream index or 'all'."
                    : $"Error: invalid --stream value '{values.StreamValue}'. Expected a stream index ('all' needs --extract).");
                return false;
            }

            streamSelection = selection;
        }

        if (values.WhisperModel is not null)
        {
            if (!(transcribe || ordinaryMedia))
            {
                Console.Error.WriteLine("Error: --model only applies to a transcription (--transcribe, or a video "
                                        + $"without subtitles).{multipleModes}");
                return false;
            }

            // Checked only after the mode check, so an unknown model given with the wrong mode
            // reports the mode error.
            if (!WhisperService.IsKnownModel(values.WhisperModel))
            {
                Console.Error.WriteLine($"Error: unknown --model value '{values.WhisperModel}'. "
                                        + $"Supported models: {WhisperService.SupportedModels}.");
                return false;
            }
        }

        if (values.AudioLanguage is not null)
        {
            if (!(transcribe || ordinaryMedia))
            {
                Console.Error.WriteLine("Error: --audio-language only applies to a transcription."
                                        + $"{multipleModes} To set the source of a translation, use --source.");
                return false;
            }

            if (!LanguageHelper.IsSupported(values.AudioLanguage) && !WhisperService.IsAutoDetect(values.AudioLanguage))
            {
                Console.Error.WriteLine($"Error: unsupported --audio-language '{values.AudioLanguage}'. "
                                        + "Use 'auto' to let whisper detect it, "
                                        + "or --languages to see supported codes.");
                return false;
            }

            // Applies only when both `--model` and `--audio-language` are given. An English-only
            // model with a language other than "en" or auto-detect is refused.
            if (values.WhisperModel is not null
                && !values.AudioLanguage.Equals("en", StringComparison.OrdinalIgnoreCase)
                && !WhisperService.IsAutoDetect(values.AudioLanguage)
                && WhisperService.IsEnglishOnlyModel(values.WhisperModel))
            {
                Console.Error.WriteLine($"Error: the model '{values.WhisperModel}' is English-only and cannot transcribe "
                                        + $"'{values.AudioLanguage}' audio. "
                                        + $"Use --model with one of: {WhisperService.MultilingualModels}.");
                return false;
            }
        }

        // `--target` or `--source` with any mode flag is an error. The reason depends on the mode:
        // `--streams` only lists, extract or transcribe with a target points to `--translate-to`,
        // and a source points to where the language comes from.
        if ((values.Target is not null || values.Source is not null) && values.MediaModeName is not null)
        {
            var reason = !(extract || transcribe)
                ? values.MediaModeName + " only lists the subtitle tracks of a video."
                : values.Target is not null
                    ? "To translate what it produces, use --translate-to (-tt) - or drop the mode flag and let AiSrt pick the route."
                    : transcribe
                        ? "The language of the transcript comes from --audio-language."
                        : "The language of an extracted track comes from the video itself.";

            Console.Error.WriteLine(
                $"Error: {(values.Target is not null ? "--target" : "--source")} does not apply to {values.MediaModeName}. {reason}");
            return false;
        }

        // The checks short-circuit: when `--target` fails, `--translate-to` is never examined.
        if (!TryParseLanguages(values.Target, "--target", out var targets)
            || !TryParseLanguages(values.TranslateTo, "--translate-to", out var translateTo))
            return false;

        // The source is a single language, not split on commas; it is checked as one code.
        if (values.Source is not null && !LanguageHelper.IsSupported(values.Source))
        {
            Console.Error.WriteLine($"Error: unsupported --source language '{values.Source}'. Expected "
                                    + "a two-letter ISO 639-1 code (fr, es, de, ja...), optionally with a region or script (pt-BR, es-419, zh-Hant).");
            return false;
        }

        // `--translate-to` only works with extract or transcribe. With a known audio language it
        // is also refused when every requested language matches it, so `-al en -tt en` fails while
        // `-tt en,fr` passes.
        if (values.TranslateTo is not null)
        {
            if (!(extract || transcribe))
            {
                Console.Error.WriteLine("Error: --translate-to only applies to --extract and --transcribe."
                                        + $"{multipleModes} To translate a subtitle file or a video, use --target.");
                return false;
            }

            // Transcribing already produces the audio language, so asking for the same language again is a slip.
            if (transcribe && values.AudioLanguage is not null
                && translateTo.All(t => LanguageHelper.AreSame(t, values.AudioLanguage)))
            {
                Console.Error.WriteLine($"Error: --transcribe already produces '{values.AudioLanguage}' subtitles, "
                                        + $"so --translate-to {values.TranslateTo} has nothing to do.");
                return false;
            }
        }

        // `--mux` needs a route that handles a video: extract, transcribe, or the ordinary
        // workflow with media, folders or a watch.
        if (values.Mux && !(extract || transcribe || ordinaryMedia))
        {
            Console.Error.WriteLine("Error: --mux adds subtitles to a video: it needs a video file."
                                    + multipleModes);
            return false;
        }

        // A watch needs at least one folder among the inputs and cannot run in Streams mode.
        if (values.Watch)
        {
            if (!values.HasDirectories)
            {
                Console.Error.WriteLine("Error: --watch needs a folder to watch.");
                return false;
            }

            if (values.Mode == RunMode.Streams)
            {
                Console.Error.WriteLine("Error: --watch cannot be combined with --streams, which only lists tracks.");
                return false;
            }
        }

        // The source is normalized only once every check has passed, and `validated` is replaced
        // only on success.
        var source = values.Source is null ? null : LanguageHelper.Normalize(values.Source);
        validated = new ValidatedOptions(targets, translateTo, source, streamSelection);
        return true;
    }

    /// <summary>
    /// Splits on commas, trims, drops empty entries, validates and normalizes each code, and keeps
    /// the first occurrence of case-insensitive duplicates. For example, "fr, es,,FR" yields two
    /// codes, the French one and the Spanish one.
    /// </summary>
    private static bool TryParseLanguages(string? value, string optionName, out List<string> languages)
    {
        languages = [];

        // A null value means the option was not given: this succeeds with an empty list, so the
        // caller uses its default.
        if (value is null)
            return true;

        foreach (var token in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!LanguageHelper.IsSupported(token))
            {
                Console.Error.WriteLine(
                    $"Error: unsupported {optionName} language '{token}'. Expected "
                    + "a two-letter ISO 639-1 code (fr, es, de, ja...), optionally with a region or script (pt-BR, es-419, zh-Hant). "
                    + "Use --languages to see them all.");
                return false;
            }

            var code = LanguageHelper.Normalize(token);
            if (!languages.Contains(code, StringComparer.OrdinalIgnoreCase))
                languages.Add(code);
        }

        // A value with only separators, such as "," or " , ", produces no code and is an error,
        // unlike leaving the option out.
        if (languages.Count == 0)
        {
            Console.Error.WriteLine($"Error: {optionName} needs at least one language code.");
            return false;
        }

        return true;
    }

}
