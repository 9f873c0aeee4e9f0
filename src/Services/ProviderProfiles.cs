using Microsoft.Extensions.Configuration;

namespace AiSrt.Services;

/// <summary>
/// Resolved OpenAI-compatible profile. The chat-completions translator and
/// every preset share this one format. Azure OpenAI is accepted when its full
/// OpenAI-compatible /openai/v1 base URL is configured explicitly; AiSrt does
/// not guess API versions or deployment-name URL shapes.
/// </summary>
public sealed record OpenAiCompatibleProfile
{
    public required string Name { get; init; }
    public required string Label { get; init; }
    public string? BaseUrl { get; init; }
    public string? Model { get; init; }
    public required string[] EnvVariables { get; init; }
    public ProfileAuth Auth { get; init; } = ProfileAuth.Bearer;

    /// <summary>Local servers don't need a key.</summary>
    public bool IsLocal { get; init; }

    /// <summary>Where to get a key - shown when none is found.</summary>
    public string? KeyUrl { get; init; }

    /// <summary>Shown when <see cref="BaseUrl"/> is required but not configured.</summary>
    public string? BaseUrlHint { get; init; }
    /// <summary>
    /// Defaults to empty so Overlay can always copy it into a new dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
    public bool IsCustom { get; init; }

    /// <summary>The config section holding this profile's settings.</summary>
    public string Section => $"Providers:{Name}";

    /// <summary>Whether this profile needs an API key at all.</summary>
    public bool RequiresKey => Auth != ProfileAuth.None;
}

public static class ProviderProfiles
{
    /// <summary>
    /// Names here must stay lowercase, because Find lowercases the request and then compares
    /// ordinally.
    /// </summary>
    private static readonly OpenAiCompatibleProfile[] Presets =
    [
        new()
        {
            Name = "mistral",
            Label = "Mistral",
            BaseUrl = "https://api.mistral.ai/v1",
            Model = "mistral-small-latest",
            EnvVariables = ["MISTRAL_API_KEY"],
            KeyUrl = "https://console.mistral.ai/api-keys",
        },
        new()
        {
            Name = "deepseek",
            Label = "DeepSeek",
            BaseUrl = "https://api.deepseek.com/v1",
            EnvVariables = ["DEEPSEEK_API_KEY"],
            KeyUrl = "https://platform.deepseek.com/api_keys",
        },
        new()
        {
            Name = "groq",
            Label = "Groq",
            BaseUrl = "https://api.groq.com/openai/v1",
            EnvVariables = ["GROQ_API_KEY"],
            KeyUrl = "https://console.groq.com/keys",
        },
        new()
        {
            // The embedded model makes OpenRouter usable without choosing
            // one of its hundreds of per-model ids. Use a specific id when
            // quality/price consistency matters.
            Name = "openrouter",
            Label = "OpenRouter",
            BaseUrl = "https://openrouter.ai/api/v1",
            Model = "openrouter/auto",
            EnvVariables = ["OPENROUTER_API_KEY"],
            KeyUrl = "https://openrouter.ai/keys",
            Headers = new Dictionary<string, string>
            {
                ["HTTP-Referer"] = "https://subtitle-tools.example",
                ["X-Title"] = "AiSrt",
            },
        },
        new()
        {
            Name = "together",
            Label = "Together AI",
            BaseUrl = "https://api.together.xyz/v1",
            EnvVariables = ["TOGETHER_API_KEY"],
            KeyUrl = "https://api.together.ai/settings/api-keys",
        },
        new()
        {
            Name = "fireworks",
            Label = "Fireworks AI",
            BaseUrl = "https://api.fireworks.ai/inference/v1",
            EnvVariables = ["FIREWORKS_API_KEY"],
            KeyUrl = "https://fireworks.ai/account/api-keys",
        },
        new()
        {
            Name = "cerebras",
            Label = "Cerebras",
            BaseUrl = "https://api.cerebras.ai/v1",
            EnvVariables = ["CEREBRAS_API_KEY"],
            KeyUrl = "https://cloud.cerebras.ai",
        },
        new()
        {
            Name = "azure",
            Label = "Azure OpenAI",
            Auth = ProfileAuth.ApiKeyHeader,
            BaseUrlHint = "https://<your-resource>.openai.azure.com/openai/v1",
            EnvVariables = ["AZURE_OPENAI_API_KEY"],
        },
        new()
        {
            Name = "lmstudio",
            Label = "LM Studio",
            BaseUrl = "http://localhost:1234/v1",
            Auth = ProfileAuth.None,
            IsLocal = true,
            EnvVariables = [],
        },
        new()
        {
            Name = "llamacpp",
            Label = "llama.cpp server",
            BaseUrl = "http://localhost:8080/v1",
            Auth = ProfileAuth.None,
            IsLocal = true,
            EnvVariables = [],
        },
        new()
        {
            Name = "vllm",
            Label = "vLLM",
            BaseUrl = "http://localhost:8000/v1",
            Auth = ProfileAuth.None,
            IsLocal = true,
            EnvVariables = [],
        },
    ];

    /// <summary>
    /// Lookup is case-insensitive, and each target must match a preset Name exactly, or the alias
    /// resolves as a custom profile.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["lm-studio"] = "lmstudio",
        ["llama.cpp"] = "llamacpp",
        ["llama-cpp"] = "llamacpp",
        ["azure-openai"] = "azure",
        ["azureopenai"] = "azure",
        ["togetherai"] = "together",
    };

    /// <summary>Names that a configuration section may not use for a custom profile.</summary>
    public static IEnumerable<string> PresetNames => Presets.Select(p => p.Name);

    /// <summary>Sections that declare their own base URL.</summary>
    public static IEnumerable<string> CustomNames(IConfiguration configuration) =>
        configuration.GetSection("Providers").GetChildren()
            .Where(section => !IsPreset(section.Key) && !string.IsNullOrWhiteSpace(section["BaseUrl"]))
            .Select(section => section.Key.ToLowerInvariant());

    /// <summary>
    /// Case-insensitive, so a "Mistral" section still counts as the preset and is left out of the
    /// custom names.
    /// </summary>
    private static bool IsPreset(string name) =>
        Presets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves a profile by name. A built-in name uses the built-in
    /// profile, overlaid with any <c>BaseUrl</c> / <c>Model</c>
    /// / <c>ApiKeyEnv</c> stored under <c>appsettings.json</c>
    /// <c>Providers:&lt;name&gt;</c> - so a preset's URL or model can be
    /// adjusted without writing a new profile. Any other name resolves to a
    /// custom OpenAI-compatible profile, which needs at least a
    /// <c>BaseUrl</c> to be usable. Returns <c>null</c> when the name is
    /// unknown or a custom one has no base URL.
    /// </summary>
    public static OpenAiCompatibleProfile? Find(string name, IConfiguration configuration)
    {
        string? requested = name?.Trim();
        if (string.IsNullOrEmpty(requested))
        {
            return null;
        }

        // Aliases map to preset names, and any other name is lowercased. "Mistral" and "mistral"
        // therefore resolve alike and read the same config section.
        string canonical = Aliases.TryGetValue(requested, out string? presetName) ? presetName : requested.ToLowerInvariant();
        OpenAiCompatibleProfile? preset = Presets.FirstOrDefault(p => p.Name == canonical);
        var section = configuration.GetSection($"Providers:{canonical}");

        OpenAiCompatibleProfile? profile;
        if (preset is not null)
        {
            profile = preset;
        }
        else
        {
            // A custom profile without a BaseUrl has nowhere to send requests, so it is treated as
            // unknown.
            if (string.IsNullOrWhiteSpace(section["BaseUrl"]))
            {
                return null;
            }

            string? type = section["Type"]?.Trim();
            // A missing Type means openai-compatible. Any other declared type is rejected, because
            // this profile format cannot serve it.
            if (!string.IsNullOrEmpty(type) && !type.Equals("openai-compatible", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            profile = new OpenAiCompatibleProfile
            {
                Name = canonical,
                Label = canonical,
                EnvVariables = [],
                IsCustom = true,
            };
        }

        // Presets go through the same overlay as custom profiles, so config can change a preset's
        // URL, model, key variables, auth and headers.
        return Overlay(profile, section);
    }

    private static OpenAiCompatibleProfile Overlay(OpenAiCompatibleProfile profile, IConfigurationSection section)
    {
        // The copy is case-insensitive, so a configured "x-title" replaces the profile's "X-Title".
        // The profile's own dictionary is never modified.
        var headers = new Dictionary<string, string>(profile.Headers, StringComparer.OrdinalIgnoreCase);
        foreach (var header in section.GetSection("Headers").GetChildren())
        {
            // Header entries that have child keys but no value of their own are skipped.
            if (header.Value is { } value)
            {
                headers[header.Key] = value;
            }
        }

        // "A, B,," gives ["A","B"]. An empty or missing setting falls back to the profile's
        // variables rather than leaving none.
        string[]? configuredEnvironment = section["ApiKeyEnv"]?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string[] environmentVariables = configuredEnvironment is { Length: > 0 } ? configuredEnvironment : profile.EnvVariables;
        // An unrecognised Auth value parses to null and keeps the profile's auth instead of
        // failing.
        ProfileAuth auth = ParseAuth(section["Auth"]) ?? profile.Auth;

        return profile with
        {
            Label = NonEmpty(section["Label"]) ?? profile.Label,
            BaseUrl = NonEmpty(section["BaseUrl"])?.TrimEnd('/') ?? profile.BaseUrl,
            Model = NonEmpty(section["Model"]) ?? profile.Model,
            EnvVariables = environmentVariables,
            Auth = auth,
            IsLocal = profile.IsLocal || (profile.IsCustom && auth == ProfileAuth.None),
            Headers = headers,
        };
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, so " ApiKey " gives ApiKeyHeader.
    /// </summary>
    private static ProfileAuth? ParseAuth(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "bearer" => ProfileAuth.Bearer,
        "api-key" or "apikey" => ProfileAuth.ApiKeyHeader,
        "none" => ProfileAuth.None,
        _ => null,
    };

    /// <summary>
    /// Whitespace-only values count as absent, so a blank config entry never overrides a preset
    /// value.
    /// </summary>
    private static string? NonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
