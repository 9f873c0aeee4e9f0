using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Google Gemini through its own generateContent API
/// (POST <c>{base}/models/{model}:generateContent</c>). The system prompt goes in
/// "systemInstruction"; the key header (x-goog-api-key) is set on the client by the factory.
/// </summary>
public sealed class GeminiTranslator : TranslatorBase
{
    private const string DefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta";

    private readonly string _baseUrl;

    /// <summary>Null sends no temperature, so the model's default applies.</summary>
    private readonly double? _temperature;

    /// <summary>Null sends no thinking configuration, so the model's default applies.</summary>
    private readonly string? _thinkingLevel;

    public GeminiTranslator(
        HttpClient httpClient,
        string? baseUrl,
        string model,
        double? temperature,
        string? thinkingLevel,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
        : base(httpClient, model, maxRetries, systemPromptTemplate, userInstructionPromptTemplate, logger)
    {
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/');
        _temperature = temperature;
        _thinkingLevel = string.IsNullOrWhiteSpace(thinkingLevel) ? null : thinkingLevel.Trim();
    }

    public override string ProviderName => "Gemini";

    /// <summary>
    /// The model id is escaped as one path segment, so a name with a slash or space cannot change
    /// the request path.
    /// </summary>
    private string ModelUri => $"{_baseUrl}/models/{Uri.EscapeDataString(Model)}";

    protected override string ChatUri => ModelUri + ":generateContent";

    protected override JsonObject BuildRequestBody(string systemPrompt, string userPrompt)
        => BuildBody(systemPrompt, new JsonArray(new JsonObject { ["text"] = userPrompt }));

    public override bool SupportsVision => true;

    /// <summary>
    /// Each PNG becomes one inline base64 part, and the text part follows all images, so the
    /// prompt comes after the images it refers to.
    /// </summary>
    protected override JsonObject BuildVisionRequestBody(
        string systemPrompt, string userPrompt, IReadOnlyList<byte[]> pngImages)
    {
        var parts = new JsonArray();
        foreach (var png in pngImages)
        {
            parts.Add(new JsonObject
            {
                ["inlineData"] = new JsonObject
                {
                    ["mimeType"] = "image/png",
                    ["data"] = Convert.ToBase64String(png),
                }
            });
        }

        parts.Add(new JsonObject { ["text"] = userPrompt });
        return BuildBody(systemPrompt, parts);
    }

    private JsonObject BuildBody(string systemPrompt, JsonArray parts)
    {
        var generationConfig = new JsonObject();
        if (_temperature is { } t)
            generationConfig["temperature"] = t;
        if (_thinkingLevel is not null)
            generationConfig["thinkingConfig"] = new JsonObject { ["thinkingLevel"] = _thinkingLevel };

        return new JsonObject
        {
            ["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray(new JsonObject { ["text"] = systemPrompt })
            },
            ["contents"] = new JsonArray(new JsonObject { ["role"] = "user", ["parts"] = parts }),
            ["generationConfig"] = generationConfig,
        };
    }

    protected override (long PromptTokens, long CompletionTokens)? ExtractUsage(JsonElement root)
    {
        if (!root.TryGetProperty("usageMetadata", out var usage) ||
            usage.ValueKind != JsonValueKind.Object)
            return null;
        // Thinking tokens are billed as output but reported apart from the answer's own tokens.
        return (ReadCount(usage, "promptTokenCount"),
            ReadCount(usage, "candidatesTokenCount") + ReadCount(usage, "thoughtsTokenCount"));
    }

    /// <summary>
    /// The answer is the text of the first candidate's parts, thought summaries left out. A
    /// blocked prompt or an answer without text gives an empty string, so the blocks count as
    /// missing.
    /// </summary>
    protected override string ExtractContent(JsonDocument document)
    {
        var root = document.RootElement;
        if (!root.TryGetProperty("candidates", out var candidates) ||
            candidates.ValueKind != JsonValueKind.Array || candidates.GetArrayLength() == 0)
        {
            // A prompt refused by the safety filters comes back with promptFeedback.blockReason
            // and no candidate.
            var blockReason = root.TryGetProperty("promptFeedback", out var feedback) &&
                feedback.TryGetProperty("blockReason", out var reason) ? reason.GetString() : null;
            Logger.LogWarning("Gemini returned no answer (blocked: {Reason}).", blockReason ?? "no reason given");
            return string.Empty;
        }

        var candidate = candidates[0];
        var finishReason = candidate.TryGetProperty("finishReason", out var finish) ? finish.GetString() : null;
        // Stopping at the output-token limit cuts the answer off and blocks go missing.
        if (finishReason == "MAX_TOKENS")
            Logger.LogWarning(
                "Gemini stopped at its output-token limit: the answer is truncated and some blocks will be missing. " +
                "Translate in smaller batches (\"Gemini:BatchSize\" in appsettings.json).");

        if (!candidate.TryGetProperty("content", out var content) ||
            !content.TryGetProperty("parts", out var parts))
        {
            Logger.LogWarning("Gemini returned no text in its answer (finish reason: {Reason}).", finishReason);
            return string.Empty;
        }

        return string.Concat(parts.EnumerateArray()
            .Where(part => !(part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True))
            .Select(part => part.TryGetProperty("text", out var text) ? text.GetString() : null));
    }

    protected override string? ExtractErrorMessage(string responseBody)
    {
        // Gemini's error envelope: {"error":{"code":400,"message":"...","status":"INVALID_ARGUMENT"}}.
        // Anything else, a non-JSON page included, yields null.
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gemini rejects a wrong key with 400 INVALID_ARGUMENT and reason API_KEY_INVALID, not 401,
    /// so that signature is mapped to Auth ahead of the generic cases.
    /// </summary>
    protected override TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody)
        => status switch
        {
            HttpStatusCode.BadRequest when responseBody.Contains("API_KEY_INVALID", StringComparison.Ordinal)
                => TranslationErrorKind.Auth,
            HttpStatusCode.Unauthorized => TranslationErrorKind.Auth,
            HttpStatusCode.Forbidden => TranslationErrorKind.Forbidden,
            HttpStatusCode.NotFound => TranslationErrorKind.ModelNotFound,
            HttpStatusCode.TooManyRequests => TranslationErrorKind.RateLimited,
            HttpStatusCode.RequestTimeout => TranslationErrorKind.Server,
            _ when (int)status >= 500 => TranslationErrorKind.Server,
            _ => TranslationErrorKind.Unknown,
        };

    protected override string? GetHint(TranslationErrorKind kind)
        => kind switch
        {
            TranslationErrorKind.Auth => "Set a valid key with 'aisrt setup' (or \"Gemini:ApiKey\" in the configuration), or use --provider ollama to translate locally for free.",
            TranslationErrorKind.Forbidden => "The key is valid but not allowed to use this API. Check it at https://aistudio.google.com/apikey, or use --provider ollama to translate locally for free.",
            TranslationErrorKind.ModelNotFound => $"The model \"{Model}\" is not available for this key. Check \"Gemini:Model\" in appsettings.json.",
            _ => null
        };

    // GET {base}/models/{model} checks the key and the model at once, for free.
    public override async Task PreflightAsync(CancellationToken ct)
    {
        Logger.LogInformation("Checking Gemini API access...");
        var response = await SendPreflightGetAsync(ModelUri, "The Gemini API could not be reached. Check your internet connection.", ct);
        if ((int)response.Status is >= 200 and <= 299)
            return;

        throw BuildFailure(response.Status, response.Body);
    }
}
