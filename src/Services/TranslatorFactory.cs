using AiSrt.Helpers;
using AiSrt.Models;
using DotNetEnv;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net.Http.Headers;

namespace AiSrt.Services;

//---------------------------------------------------------------------------
//   TranslatorFactory   --   builds the translator from the configuration
//---------------------------------------------------------------------------
/// <summary>
/// Builds the translator for the chosen provider (or the "Translation:Provider" configuration).
/// Each provider is configured under its own section: "OpenAI", "Anthropic", "Gemini" and "Xai"
/// for the native APIs, "Ollama" for a local server, and "Providers:&lt;name&gt;" for the other
/// OpenAI-compatible hosts, local runtimes included.
/// All of them share the same batch contract (blocks separated by "===END_BLOCK==="),
/// so the rest of the pipeline is provider-agnostic.
/// API keys are resolved, in order, from Env:Path when "Env:UseSecretEnvFile" is true
/// (.env first, then the environment variables), from the "&lt;Provider&gt;:ApiKey"
/// configuration entry, then from the provider's environment variables.
/// </summary>
public static class TranslatorFactory
{
    //---------------------------------------------------------------------------
    //   Where each provider's API key lives
    //---------------------------------------------------------------------------
    private static readonly ApiKeySpec OpenAiKeySpec = new(
        "OpenAI:ApiKey", ["OPENAI_KEY", "OPENAI_API_KEY"], "OPENAI_KEY", "OpenAI");

    private static readonly ApiKeySpec AnthropicKeySpec = new(
        "Anthropic:ApiKey", ["ANTHROPIC_API_KEY", "CLAUDE_API_KEY"], "ANTHROPIC_API_KEY", "Anthropic");

    private static readonly ApiKeySpec GeminiKeySpec = new(
        "Gemini:ApiKey", ["GEMINI_API_KEY", "GOOGLE_API_KEY"], "GEMINI_API_KEY", "Gemini");

    private static readonly ApiKeySpec XaiKeySpec = new(
        "Xai:ApiKey", ["XAI_API_KEY", "GROK_API_KEY"], "XAI_API_KEY", "xAI");

    /// <summary>The provider used when none is requested and none is configured.</summary>
    public static ProviderChoice DefaultChoice { get; } = new(TranslationProvider.OpenAi, "openai");

    /// <summary>
    /// Maps a provider choice (from the command line or "Translation:Provider") to its configuration section.
    /// </summary>
    public static string SectionOf(ProviderChoice choice) => choice.Kind switch
    {
        TranslationProvider.Ollama           => "Ollama",
        TranslationProvider.Anthropic        => "Anthropic",
        TranslationProvider.Gemini           => "Gemini",
        TranslationProvider.Xai              => "Xai",
        TranslationProvider.OpenAiCompatible => $"Providers:{choice.Name}",
        _                                    => "OpenAI"
    };

    /// <summary>
    /// The order here is the order shown in the supported-provider lists, and the first entry of
    /// each kind is its canonical name.
    /// </summary>
    private static readonly (TranslationProvider Kind, string Name)[] NativeProviders =
    [
        (TranslationProvider.OpenAi, "openai"),
        (TranslationProvider.Anthropic, "anthropic"),
        (TranslationProvider.Gemini, "gemini"),
        (TranslationProvider.Xai, "xai"),
        (TranslationProvider.Ollama, "ollama"),
    ];

    private static bool TryParseNative(string? value, out TranslationProvider provider)
    {
        // Matching ignores case and surrounding spaces; a null value falls to the default branch.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "openai":
            case "gpt":       provider = TranslationProvider.OpenAi; return true;
            case "ollama":    provider = TranslationProvider.Ollama; return true;
            case "claude":
            case "anthropic": provider = TranslationProvider.Anthropic; return true;
            case "gemini":
            case "google":    provider = TranslationProvider.Gemini; return true;
            case "xai":
            case "grok":      provider = TranslationProvider.Xai; return true;
            // The provider value here is only a placeholder for the out parameter; false tells the
            // caller the name was not a built-in one.
            default:          provider = TranslationProvider.OpenAi; return false;
        }
    }

    /// <summary>
    /// Reads a provider name as given on the command line or in the configuration.
    /// Returns false when the value is unknown.
    /// </summary>
    public static bool TryParseProvider(string? value, IConfiguration configuration, out ProviderChoice choice)
    {
        // Built-in names and their aliases are matched first, so a custom profile cannot shadow
        // "openai", "claude", "grok" and so on.
        if (TryParseNative(value, out TranslationProvider native))
        {
            // Aliases are normalised to the canonical name, for example "claude" becomes
            // "anthropic" and "grok" becomes "xai".
            choice = new ProviderChoice(native, NativeProviders.First(p => p.Kind == native).Name);
            return true;
        }

        var profile = ProviderProfiles.Find(value, configuration);
        if (profile is not null)
        {
            choice = new ProviderChoice(TranslationProvider.OpenAiCompatible, profile.Name);
            return true;
        }

        // The out value is set to the default only to satisfy the out contract; callers must check
        // the return value.
        choice = DefaultChoice;
        return false;
    }

    /// <summary>
    /// Resolves the provider to use: an explicit choice wins, then the "Translation:Provider"
    /// configuration, then the default (OpenAI). Returns null when the configuration names an
    /// unknown provider, so commands can stop instead of guessing.
    /// </summary>
    public static ProviderChoice? Resolve(ProviderChoice? overrideChoice, IConfiguration configuration, ILogger logger, string key = "Translation:Provider")
    {
        // An explicit choice is returned as is, without checking it against the configuration.
        if (overrideChoice is not null) return overrideChoice;

        var configured = configuration[key];
        // A blank or missing configuration value means the default provider, not an error.
        if (string.IsNullOrWhiteSpace(configured)) return DefaultChoice;

        if (TryParseProvider(configured, configuration, out var choice)) return choice;

        logger.LogError("Unknown \"{Key}\" value '{Value}' in the configuration. Supported values: {Supported}.",
            key, configured, SupportedProviders(configuration));
        // Null, rather than the default, lets the command stop on a misspelt provider instead of
        // billing a different service.
        return null;
    }

    /// <summary>Every provider name accepted by the --provider option and "Translation:Provider".</summary>
    public static string SupportedProviders(IConfiguration configuration)
        => string.Join(", ", AllProviderNames(configuration));

    /// <summary>
    /// Every provider name accepted by the --provider option: the built-in providers,
    /// the bundled presets, and the custom ones declared under "Providers".
    /// </summary>
    public static IEnumerable<string> AllProviderNames(IConfiguration configuration)
        => NativeProviders.Select(p => p.Name)
            .Concat(ProviderProfiles.PresetNames)
            .Concat(ProviderProfiles.CustomNames(configuration))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The built-in provider names, comma-separated.</summary>
    public static string NativeProviderNames
        => string.Join(", ", NativeProviders.Select(p => p.Name));

    /// <summary>Display name of a provider, for messages and progress output.</summary>
    public static string LabelOf(ProviderChoice choice, IConfiguration configuration) => choice.Kind switch
    {
        TranslationProvider.OpenAi           => "OpenAI",
        TranslationProvider.Xai              => "xAI",
        TranslationProvider.OpenAiCompatible => ProviderProfiles.Find(choice.Name, configuration)?.Label ?? choice.Name,
        _                                    => choice.Kind.ToString()
    };

    /// <summary>
    /// Whether the provider keeps the subtitles on this machine: nothing is sent to a remote
    /// service, and nothing is billed.
    /// </summary>
    public static bool IsLocal(ProviderChoice choice, IConfiguration configuration) => choice.Kind switch
    {
        TranslationProvider.Ollama           => true,
        TranslationProvider.OpenAiCompatible => ProviderProfiles.Find(choice.Name, configuration)?.IsLocal == true,
        _                                    => false
    };

    /// <summary>
    /// The configuration key holding the API key for a provider, or null for the ones
    /// that never need one (local runtimes and gateways without authentication).
    /// </summary>
    public static string? ApiKeyConfigKey(ProviderChoice choice, IConfiguration configuration)
    {
        if (choice.Kind == TranslationProvider.Ollama) return null;

        if (choice.Kind == TranslationProvider.OpenAiCompatible)
        {
            var profile = ProviderProfiles.Find(choice.Name, configuration);
            // A profile that cannot be found counts the same as one that needs no key, so null is
            // returned for both.
            return profile is { RequiresKey: true } ? KeySpecFor(profile).ConfigKey : null;
        }

        return KeySpecFor(choice.Kind).ConfigKey;
    }

    /// <summary>The page where a provider's API key is created, when there is a well-known one.</summary>
    public static string? KeyUrlOf(ProviderChoice choice, IConfiguration configuration) => choice.Kind switch
    {
        TranslationProvider.OpenAi           => "https://platform.openai.com/api-keys",
        TranslationProvider.Anthropic        => "https://console.anthropic.com/settings/keys",
        TranslationProvider.Gemini           => "https://aistudio.google.com/apikey",
        TranslationProvider.Xai              => "https://console.x.ai",
        TranslationProvider.OpenAiCompatible => ProviderProfiles.Find(choice.Name, configuration)?.KeyUrl,
        _                                    => null
    };

    private static ApiKeySpec KeySpecFor(TranslationProvider provider) => provider switch
    {
        TranslationProvider.Anthropic => AnthropicKeySpec,
        TranslationProvider.Gemini    => GeminiKeySpec,
        TranslationProvider.Xai       => XaiKeySpec,
        _                             => OpenAiKeySpec
    };

    /// <summary>
    /// Compatible profiles have no placeholder, so an empty string is used. Only an empty key then
    /// counts as missing.
    /// </summary>
    private static ApiKeySpec KeySpecFor(OpenAiCompatibleProfile profile)
        => new(profile.Section + ":ApiKey", profile.EnvVariables, string.Empty, profile.Label);

    /// <summary>
    /// Creates the translator for the chosen provider.
    /// Returns null when the provider cannot be set up (missing API key, unknown custom
    /// provider, ...), after logging the reason.
    /// </summary>
    public static TranslatorSetup? Create(ProviderChoice provider, IConfiguration configuration, ILogger logger, bool biblical)
    {
        // These global values are the fallbacks. Each provider can override the batch size under
        // its own section, and Create passes the global one on.
        var maxLineLength   = configuration.GetInt("Translation:MaxLineLength", 50);
        var maxRetries      = configuration.GetInt("Translation:MaxRetries", 3);
        var batchSize       = configuration.GetInt("Translation:BatchSize", 20);

        //---------------------------------------------------------------------------
        //   Prompts
        //---------------------------------------------------------------------------
        var systemPromptTemplate = configuration["Prompts:SystemPrompt"]
            ?? "You are a professional subtitle translator from {0} to {1}.";
        var userInstructionPromptTemplate = configuration["Prompts:UserInstructionPrompt"]
            ?? "Translate the following texts from {0} to {1}. Reply only with translations separated by ===END_BLOCK===.";

        if (biblical)
        {
            var biblicalPrompt = configuration["Prompts:BiblicalPrompt"]
                ?? "Additional rule: Translate all biblical proper names to their standard equivalent in {1}.";
            // The extra rule is appended to the user instruction, not the system prompt, and it
            // uses the same {0}/{1} placeholders, so it is filled in together with the template.
            userInstructionPromptTemplate += "\n" + biblicalPrompt;
            logger.LogInformation("Biblical mode enabled: biblical names will be translated");
        }

        return provider.Kind switch
        {
            TranslationProvider.OpenAiCompatible => CreateCompatible(provider.Name, configuration, logger, maxRetries, batchSize, maxLineLength, systemPromptTemplate, userInstructionPromptTemplate),
            TranslationProvider.Ollama           => CreateOllama(configuration, logger, maxRetries, batchSize, maxLineLength, systemPromptTemplate, userInstructionPromptTemplate),
            TranslationProvider.Anthropic        => CreateAnthropic(configuration, logger, maxRetries, batchSize, maxLineLength, systemPromptTemplate, userInstructionPromptTemplate),
            TranslationProvider.Gemini           => CreateGemini(configuration, logger, maxRetries, batchSize, maxLineLength, systemPromptTemplate, userInstructionPromptTemplate),
            TranslationProvider.Xai              => CreateXai(configuration, logger, maxRetries, batchSize, maxLineLength, systemPromptTemplate, userInstructionPromptTemplate),
            _                                    => CreateOpenAi(configuration, logger, maxRetries, batchSize, maxLineLength, systemPromptTemplate, userInstructionPromptTemplate)
        };
    }

    /// <summary>
    /// Whether the given provider can actually be used right now: a valid API key is present,
    /// or a local runtime (Ollama) that does not need one. No side effects, nothing logged,
    /// nothing sent.
    /// </summary>
    public static bool IsConfigured(ProviderChoice provider, IConfiguration configuration)
    {
        // Ollama never needs a key, so it always counts as configured, even if nothing is
        // listening at its address.
        if (provider.Kind == TranslationProvider.Ollama) return true;

        ApiKeySpec spec;
        if (provider.Kind == TranslationProvider.OpenAiCompatible)
        {
            var profile = ProviderProfiles.Find(provider.Name, configuration);
            // A compatible profile without an endpoint is never usable, whether or not it needs a
            // key.
            if (profile is null || string.IsNullOrWhiteSpace(profile.BaseUrl)) return false;
            // Profiles that need no key count as configured as soon as they have an endpoint.
            if (!profile.RequiresKey) return true;
            spec = KeySpecFor(profile);
        }
        else
        {
            spec = KeySpecFor(provider.Kind);
        }

        // A null logger keeps this check silent: ReadApiKey would otherwise log which key source
        // it used.
        var apiKey = ReadApiKey(configuration, NullLogger.Instance, spec)?.Trim() ?? string.Empty;
        // Only the key's shape is checked here; whether the service accepts the key is not.
        return ValidateApiKey(apiKey, spec) == KeyProblem.None;
    }

    //---------------------------------------------------------------------------
    //   OpenAI
    //---------------------------------------------------------------------------
    private static TranslatorSetup? CreateOpenAi(
        IConfiguration configuration,
        ILogger logger,
        int maxRetries,
        int batchSize,
        int maxLineLength,
        string systemPromptTemplate,
        string userInstructionPromptTemplate)
    {
        if (!TryResolveApiKey(configuration, logger, OpenAiKeySpec, out var apiKey)) return null;

        var model       = configuration["OpenAI:Model"] ?? "gpt-4o-mini";
        var temperature = configuration.GetDouble("OpenAI:Temperature", 1.0);

        var httpClient = CreateHttpClient(configuration, logger, "OpenAI:RequestTimeoutMinutes", fallbackMinutes: 10, client =>
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}"));

        var translator = new OpenAiTranslator(httpClient, configuration["OpenAI:BaseUrl"], model, temperature, maxRetries, systemPromptTemplate, userInstructionPromptTemplate, logger);
        logger.LogInformation("Using OpenAI with model {Model}", model);
        return new TranslatorSetup(httpClient, translator, configuration.GetInt("OpenAI:BatchSize", batchSize), maxLineLength);
    }

    //---------------------------------------------------------------------------
    //   Anthropic
    //---------------------------------------------------------------------------
    private static TranslatorSetup? CreateAnthropic(
        IConfiguration configuration,
        ILogger logger,
        int maxRetries,
        int batchSize,
        int maxLineLength,
        string systemPromptTemplate,
        string userInstructionPromptTemplate)
    {
        if (!TryResolveApiKey(configuration, logger, AnthropicKeySpec, out var apiKey)) return null;

        // A blank or whitespace-only model setting falls back to the default, rather than sending
        // an empty model name.
        var model       = configuration["Anthropic:Model"]?.Trim() is { Length: > 0 } configuredModel
            ? configuredModel : "claude-haiku-4-5";
        var temperature = configuration.GetDouble("Anthropic:Temperature", 0.3);
        var maxTokens   = configuration.GetInt("Anthropic:MaxTokens", 8192);

        var httpClient = CreateHttpClient(configuration, logger, "Anthropic:RequestTimeoutMinutes", fallbackMinutes: 10, client =>
        {
            client.DefaultRequestHeaders.Add("x-api-key", apiKey);
            client.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
        });

        var translator = new AnthropicTranslator(httpClient, configuration["Anthropic:BaseUrl"], model, temperature, maxTokens, maxRetries, systemPromptTemplate, userInstructionPromptTemplate, logger);
        logger.LogInformation("Using Anthropic with model {Model}", model);
        return new TranslatorSetup(httpClient, translator, configuration.GetInt("Anthropic:BatchSize", batchSize), maxLineLength);
    }

    //---------------------------------------------------------------------------
    //   Gemini
    //---------------------------------------------------------------------------
    private static TranslatorSetup? CreateGemini(
        IConfiguration configuration,
        ILogger logger,
        int maxRetries,
        int batchSize,
        int maxLineLength,
        string systemPromptTemplate,
        string userInstructionPromptTemplate)
    {
        if (!TryResolveApiKey(configuration, logger, GeminiKeySpec, out var apiKey)) return null;

        var model       = configuration["Gemini:Model"]?.Trim() is { Length: > 0 } configuredModel
            ? configuredModel : "gemini-3.6-flash";
        // A blank temperature is passed on as null, so no temperature is sent and the service
        // default applies. An unparseable value still falls back to 0.3.
        double? temperature = string.IsNullOrWhiteSpace(configuration["Gemini:Temperature"])
            ? null
            : configuration.GetDouble("Gemini:Temperature", 0.3);

        var httpClient = CreateHttpClient(configuration, logger, "Gemini:RequestTimeoutMinutes", fallbackMinutes: 10, client =>
            client.DefaultRequestHeaders.Add("x-goog-api-key", apiKey));

        var translator = new GeminiTranslator(
            httpClient, configuration["Gemini:BaseUrl"], model,
            temperature, configuration["Gemini:ThinkingLevel"], maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger);
        logger.LogInformation("Using Gemini with model {Model}", model);
        return new TranslatorSetup(httpClient, translator, configuration.GetInt("Gemini:BatchSize", batchSize), maxLineLength);
    }

    //---------------------------------------------------------------------------
    //   xAI
    //---------------------------------------------------------------------------
    private static TranslatorSetup? CreateXai(
        IConfiguration configuration,
        ILogger logger,
        int maxRetries,
        int batchSize,
        int maxLineLength,
        string systemPromptTemplate,
        string userInstructionPromptTemplate)
    {
        if (!TryResolveApiKey(configuration, logger, XaiKeySpec, out var apiKey)) return null;

        var model       = configuration["Xai:Model"]?.Trim() is { Length: > 0 } configuredModel
            ? configuredModel : "grok-4.5";
        var temperature = configuration.GetDouble("Xai:Temperature", 0.3);

        var httpClient = CreateHttpClient(configuration, logger, "Xai:RequestTimeoutMinutes", fallbackMinutes: 10, client =>
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}"));

        var translator = new XaiTranslator(
            httpClient, configuration["Xai:BaseUrl"], model, temperature, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger);
        logger.LogInformation("Using xAI with model {Model}", model);
        return new TranslatorSetup(httpClient, translator, configuration.GetInt("Xai:BatchSize", batchSize), maxLineLength);
    }

    //---------------------------------------------------------------------------
    //   Other OpenAI-compatible providers (bundled presets + custom)
    //---------------------------------------------------------------------------
    /// <summary>
    /// One generic translator serves every host that speaks the OpenAI chat completions API:
    /// remote services and local runtimes alike. The profile names the endpoint and the
    /// authentication.
    /// </summary>
    private static TranslatorSetup? CreateCompatible(
        string name,
        IConfiguration configuration,
        ILogger logger,
        int maxRetries,
        int batchSize,
        int maxLineLength,
        string systemPromptTemplate,
        string userInstructionPromptTemplate)
    {
        var profile = ProviderProfiles.Find(name, configuration);
        if (profile is null)
        {
            logger.LogError("Unknown provider '{Name}'. Supported values: {Supported}.", name, SupportedProviders(configuration));
            return null;
        }

        if (string.IsNullOrWhiteSpace(profile.BaseUrl))
        {
            logger.LogError("{Provider} needs its endpoint: set \"{Section}:BaseUrl\"{Hint}, for example with: aisrt config set {Section}:BaseUrl <url>",
                profile.Label, profile.Section, profile.BaseUrlHint is null ? string.Empty : $" to {profile.BaseUrlHint}", profile.Section);
            return null;
        }

        // Only absolute http or https URLs are accepted. A relative path or another scheme would
        // fail later at request time with a less clear error.
        if (!Uri.TryCreate(profile.BaseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            logger.LogError("Invalid \"{Section}:BaseUrl\" value '{Value}'. Expected an absolute http or https URL.", profile.Section, profile.BaseUrl);
            return null;
        }

        // When the profile needs no key, apiKey stays empty, and a Bearer or api-key header is
        // still added with an empty value if the profile's Auth asks for one.
        var apiKey = string.Empty;
        // The helper logs the missing or malformed key itself. The creation link is added only for
        // profiles that name one.
        if (profile.RequiresKey && !TryResolveApiKey(configuration, logger, KeySpecFor(profile), out apiKey))
        {
            if (profile.KeyUrl is not null)
                logger.LogError("Create a {Provider} key at {Url}, then run: aisrt setup --provider {Name}", profile.Label, profile.KeyUrl, profile.Name);
            return null;
        }

        double? temperature = string.IsNullOrWhiteSpace(configuration[$"{profile.Section}:Temperature"])
            ? null
            : configuration.GetDouble($"{profile.Section}:Temperature", 0.3);

        // A local generation can take minutes on a big file: no 10-minute cap by default.
        var httpClient = CreateHttpClient(configuration, logger, $"{profile.Section}:RequestTimeoutMinutes",
            fallbackMinutes: profile.IsLocal ? 30 : 10, client =>
        {
            // Any other Auth value adds no authentication header. Extra profile headers are then
            // added without validation, so values the typed setters would reject are still sent.
            switch (profile.Auth)
            {
                case ProfileAuth.Bearer:       client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}"); break;
                case ProfileAuth.ApiKeyHeader: client.DefaultRequestHeaders.Add("api-key", apiKey); break;
            }
            foreach (var (headerName, headerValue) in profile.Headers)
                client.DefaultRequestHeaders.TryAddWithoutValidation(headerName, headerValue);
        });

        var translator = new GenericOpenAiTranslator(httpClient, profile, temperature, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger);

        if (profile.Model is not null)
            logger.LogInformation("Using {Provider} with model {Model}", profile.Label, profile.Model);
        else
            logger.LogInformation("Using {Provider} at {BaseUrl}", profile.Label, profile.BaseUrl);

        // Local runtimes default to a smaller batch.
        return new TranslatorSetup(httpClient,
            translator,
            configuration.GetInt($"{profile.Section}:BatchSize", profile.IsLocal ? 10 : batchSize),
            maxLineLength);
    }

    //---------------------------------------------------------------------------
    //   Ollama (local host, 100 % offline)
    //---------------------------------------------------------------------------
    private static TranslatorSetup? CreateOllama(
        IConfiguration configuration,
        ILogger logger,
        int maxRetries,
        int batchSize,
        int maxLineLength,
        string systemPromptTemplate,
        string userInstructionPromptTemplate)
    {
        // A blank address falls back to the default local Ollama port. The value is checked before
        // any client is built, so a typo fails fast.
        var rawBase = configuration["Ollama:BaseUrl"]?.Trim() is { Length: > 0 } baseUrl ? baseUrl : "http://localhost:11434";
        if (!Uri.TryCreate(rawBase, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            logger.LogError("Invalid \"Ollama:BaseUrl\" value '{Value}'. Expected an absolute http or https URL, for example {Default}.", rawBase, "http://localhost:11434");
            return null;
        }

        var model       = configuration["Ollama:Model"]?.Trim() is { Length: > 0 } localModel ? localModel : "gpt-oss:20b";
        var temperature = configuration.GetDouble("Ollama:Temperature", 0.3);
        var numCtx      = configuration.GetInt("Ollama:NumCtx", 8192);
        // The global batch size is used unless the Ollama section overrides it; unlike compatible
        // local profiles, there is no smaller default here.
        var ollamaBatchSize = configuration.GetInt("Ollama:BatchSize", batchSize);

        // No fixed 10-minute timeout: a local generation can take minutes.
        var httpClient = CreateHttpClient(configuration, logger, "Ollama:RequestTimeoutMinutes", fallbackMinutes: 30, client => { });

        // Local models are given an extra strict format instruction, because the pipeline splits
        // replies on the END_BLOCK marker and a merged or commented reply would break that split.
        var formatInstruction = configuration["Ollama:FormatInstruction"]
            ?? "STRICT OUTPUT FORMAT: reply with the translations only. Output one translation per input block, in the same order, each followed by a line containing exactly ===END_BLOCK===. Never add explanations, comments, notes or any text in another language. Never merge or skip blocks.";

        var translator = new OllamaTranslator(
            httpClient, rawBase, model, temperature, numCtx, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, formatInstruction, logger);

        logger.LogInformation("Using Ollama at {BaseUrl} with model {Model}", rawBase, model);
        return new TranslatorSetup(httpClient,
            translator,
            ollamaBatchSize,
            maxLineLength);
    }

    //---------------------------------------------------------------------------
    //   API key validation
    //---------------------------------------------------------------------------
    /// <summary>
    /// Resolves the API key and validates its shape: a missing key and a wrongly
    /// copied one are reported with the exact way to fix it, before any call is
    /// wasted. Logs the failure and returns false when the key cannot be used.
    /// </summary>
    private static bool TryResolveApiKey(IConfiguration configuration, ILogger logger, ApiKeySpec spec, out string apiKey)
    {
        // A missing key becomes an empty string, so the validator can tell "missing" apart from
        // "malformed" without any null checks.
        apiKey = ReadApiKey(configuration, logger, spec)?.Trim() ?? string.Empty;
        // The recourse text is built before validation so both error messages name the same place
        // to fix, which depends on Env:UseSecretEnvFile.
        var recourse = DescribeKeyLocation(configuration, spec);

        switch (ValidateApiKey(apiKey, spec))
        {
            case KeyProblem.Missing:
                logger.LogError("{Provider} API key is not configured. {Location}, or translate locally for free with --provider ollama.", spec.ProviderLabel, recourse);
                return false;

            case KeyProblem.InvalidCharacters:
                logger.LogError("The configured {Provider} API key contains invalid characters. {Location}.", spec.ProviderLabel, recourse);
                return false;

            default:
                return true;
        }
    }

    /// <summary>
    /// Pure shape check, no logging: a missing key (never set, or still at its template
    /// placeholder) and a wrongly copied key with control or non-ASCII characters in it.
    /// </summary>
    private static KeyProblem ValidateApiKey(string apiKey, ApiKeySpec spec)
    {
        // An empty key and a key still equal to its placeholder both count as missing. Compatible
        // profiles use an empty placeholder, so for them only an empty key is missing.
        if (apiKey.Length == 0 || apiKey == spec.Placeholder)
            return KeyProblem.Missing;

        // Any character above 127 or any control character fails; a key copied with a stray
        // newline or a typographic quote is caught here rather than being rejected later when the
        // header is added or the request is sent.
        if (apiKey.Any(c => char.IsControl(c) || c > 127))
            return KeyProblem.InvalidCharacters;

        return KeyProblem.None;
    }

    /// <summary>Where the user has to act to fix a key problem, depending on the configured key source.</summary>
    private static string DescribeKeyLocation(IConfiguration configuration, ApiKeySpec spec)
    {
        if (!configuration.GetBool("Env:UseSecretEnvFile", false))
        {
            // Profiles without environment variables get no variable hint, which keeps the message
            // from ending in an empty "the  environment variable".
            var envHint = spec.EnvVariables.Length == 0
                ? string.Empty
                : $", or the {string.Join(" / ", spec.EnvVariables)} environment variable";
            return $"Run 'aisrt setup', set \"{spec.ConfigKey}\" in the configuration{envHint}";
        }

        // In .env mode the variables are listed with "or", since any one of them is enough.
        return $"Set {string.Join(" or ", spec.EnvVariables)} in the .env file named by \"Env:Path\", " +
               $"or \"{spec.ConfigKey}\" in appsettings.json";
    }

    /// <summary>
    /// Resolves a provider's API key. When "Env:UseSecretEnvFile" is false (the default) the
    /// key comes from the "&lt;Provider&gt;:ApiKey" configuration entry, then from the
    /// environment variables, and no .env file is read. When true, Env:Path points at a .env
    /// file; it is loaded into the process environment, and the environment variables take
    /// precedence over the "&lt;Provider&gt;:ApiKey" configuration entry.
    /// </summary>
    private static string? ReadApiKey(IConfiguration configuration, ILogger logger, ApiKeySpec spec)
    {
        // Default mode: the configuration entry wins, then the environment variables. No .env file
        // is read.
        if (!configuration.GetBool("Env:UseSecretEnvFile", false))
        {
            var configuredKey = configuration[spec.ConfigKey]?.Trim();
            // An empty or still-placeholder appsettings value falls through to the
            // environment variables.
            if (!string.IsNullOrEmpty(configuredKey) && configuredKey != spec.Placeholder)
                return configuredKey;

            foreach (var variable in spec.EnvVariables)
            {
                var value = Environment.GetEnvironmentVariable(variable)?.Trim();
                if (value is { Length: > 0 })
                {
                    logger.LogInformation("Using the {Variable} environment variable for the {Provider} key", variable, spec.ProviderLabel);
                    return value;
                }
            }

            // Reached when neither source has a usable key. The trimmed configuration value,
            // possibly the placeholder or null, is handed back so the validator can report it as
            // missing.
            return configuredKey;
        }

        var path = configuration["Env:Path"];

        // A missing or unset Env:Path does not stop the run: the key comes straight from the
        // configuration entry, and the environment variables are not consulted in this case.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            logger.LogWarning("Secret env file not found at {Path}, falling back to appsettings", path);
            return configuration[spec.ConfigKey];
        }

        // Loading the .env file puts its variables into the process environment, so the loop below
        // reads them the same way as variables set outside the file.
        Env.Load(path);
        logger.LogInformation("Loaded environment from {Path}", path);

        // In .env mode the environment variables win over the configuration entry, the reverse of
        // the default mode above. The first variable with a non-blank value is used, in the order
        // the spec lists them.
        foreach (var variable in spec.EnvVariables)
        {
            var value = Environment.GetEnvironmentVariable(variable)?.Trim();
            if (value is { Length: > 0 })
            {
                logger.LogInformation("Using the {Variable} environment variable for the {Provider} key", variable, spec.ProviderLabel);
                return value;
            }
        }

        // The configuration value is returned untrimmed here; callers trim it before validating.
        return configuration[spec.ConfigKey];
    }

    //---------------------------------------------------------------------------
    //   HTTP client creation (shared by all providers)
    //---------------------------------------------------------------------------
    private static HttpClient CreateHttpClient(IConfiguration configuration, ILogger logger, string timeoutKey, int fallbackMinutes, Action<HttpClient> applyAuth)
    {
        // The timeout is fixed when the client is built. The same client instance goes to both the
        // translator and the setup, so it is set once per run.
        var httpClient = new HttpClient { Timeout = ResolveTimeout(configuration, logger, timeoutKey, fallbackMinutes) };
        applyAuth(httpClient);
        return httpClient;
    }

    //---------------------------------------------------------------------------
    //   Timeout resolution (never throws)
    //---------------------------------------------------------------------------
    private static TimeSpan ResolveTimeout(IConfiguration configuration, ILogger logger, string key, int fallbackMinutes)
    {
        var timeoutMinutes = configuration.GetInt(key, fallbackMinutes);
        // Zero or negative minutes would be invalid as an HttpClient timeout, so they fall back
        // with a warning instead of throwing. For example, -5 with a fallback of 10 gives 10
        // minutes.
        if (timeoutMinutes <= 0)
        {
            logger.LogWarning("Invalid {Key} ({Value}), falling back to {Fallback} minutes.", key, timeoutMinutes, fallbackMinutes);
            timeoutMinutes = fallbackMinutes;
        }
        // HttpClient refuses a timeout beyond int.MaxValue milliseconds (about 35,791 minutes), so
        // a larger value is held at that ceiling.
        return TimeSpan.FromMinutes(Math.Min(timeoutMinutes, int.MaxValue / 60_000));
    }

    //---------------------------------------------------------------------------
    //   Where a provider's API key lives and how its problems are reported
    //---------------------------------------------------------------------------
    private sealed record ApiKeySpec(string ConfigKey, string[] EnvVariables, string Placeholder, string ProviderLabel);

    /// <summary>
    /// None is the only value that lets a key be used. The other two each map to their own error
    /// message.
    /// </summary>
    private enum KeyProblem { None, Missing, InvalidCharacters }
}
