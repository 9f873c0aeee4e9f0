/*
 * Implements TranslatorBase's hooks for the Anthropic Messages API: endpoint URIs, JSON request
 * bodies for text-only and image prompts, and parsing of answers, token usage and error bodies.
 * Both request builders go through BuildBody, so model, token limit, system prompt and temperature
 * are set the same way for each call. A failed HTTP status is mapped to a TranslationErrorKind,
 * and that kind selects the hint shown to the user. PreflightAsync checks access with a GET on the
 * configured model's URI and throws the classified failure on any non-2xx status.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Anthropic Messages API provider. The system prompt goes in the top-level "system"
/// field.
/// </summary>
public sealed class AnthropicTranslator : TranslatorBase
{
    private readonly string _baseUrl;
    private readonly double _temperature;
    private readonly int _maxTokens;

    public AnthropicTranslator(
        HttpClient httpClient,
        string? baseUrl,
        string model,
        double temperature,
        int maxTokens,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
        : base(httpClient, model, maxRetries, systemPromptTemplate, userInstructionPromptTemplate, logger)
    {
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? "https://api.anthropic.com/v1" : baseUrl).TrimEnd('/');
        _temperature = temperature;
        _maxTokens = maxTokens;
    }

    public override string ProviderName => "Anthropic";
    protected override string ChatUri => _baseUrl + "/messages";
    /// <summary>
    /// The model name is escaped so a name containing "/" or spaces stays a single path segment.
    /// </summary>
    private string ModelUri => _baseUrl + "/models/" + Uri.EscapeDataString(Model);

    protected override JsonObject BuildRequestBody(string systemPrompt, string userPrompt)
        => BuildBody(systemPrompt, JsonValue.Create(userPrompt)!);

    public override bool SupportsVision => true;

    protected override JsonObject BuildVisionRequestBody(
        string systemPrompt, string userPrompt, IReadOnlyList<byte[]> pngImages)
    {
        var content = new JsonArray();
        foreach (var png in pngImages)
        {
            content.Add(new JsonObject
            {
                ["type"] = "image",
                ["source"] = new JsonObject
                {
                    ["type"] = "base64",
                    ["media_type"] = "image/png",
                    ["data"] = Convert.ToBase64String(png),
                }
            });
        }

        // The text block is added after every image, so the prompt follows the pictures. With an
        // empty image list, content holds only this block.
        content.Add(new JsonObject { ["type"] = "text", ["text"] = userPrompt });
        return BuildBody(systemPrompt, content);
    }

    /// <summary>
    /// Content is either a bare string for text-only calls or an array of typed blocks for vision
    /// calls. In both cases it is wrapped in a single user message.
    /// </summary>
    private JsonObject BuildBody(string systemPrompt, JsonNode content) => new()
    {
        ["model"] = Model,
        ["max_tokens"] = _maxTokens,
        ["system"] = systemPrompt,
        ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }),
        ["temperature"] = _temperature,
    };

    protected override (long PromptTokens, long CompletionTokens)? ExtractUsage(JsonElement root)
    {
        // A missing or non-object "usage" means no usage figures for this response, not zero.
        if (!root.TryGetProperty("usage", out var usage) ||
            usage.ValueKind != JsonValueKind.Object)
            return null;
        // input_tokens covers uncached input; cache reads/writes are counted separately.
        var input = ReadCount(usage, "input_tokens") +
            ReadCount(usage, "cache_read_input_tokens") +
            ReadCount(usage, "cache_creation_input_tokens");
        // For example, input_tokens 100, cache_read_input_tokens 2000 and
        // cache_creation_input_tokens 0 give 2100 prompt tokens.
        return (input, ReadCount(usage, "output_tokens"));
    }

    protected override string? ExtractContent(JsonDocument document)
    {
        var root = document.RootElement;
        // When Anthropic stops at the max_tokens limit rather than at a natural end,
        // the answer is cut off and blocks go missing. Say so, with the knob to turn.
        if (root.TryGetProperty("stop_reason", out var stopReason) &&
            stopReason.ValueKind == JsonValueKind.String &&
            string.Equals(stopReason.GetString(), "max_tokens", StringComparison.OrdinalIgnoreCase))
            Logger.LogWarning(
                "Anthropic stopped at the {MaxTokens}-token limit: the answer is truncated and some blocks will be missing. " +
                "Raise \"Anthropic:MaxTokens\" in appsettings.json, or translate in smaller batches.",
                _maxTokens);
        // Only the first block whose type is "text" is returned, and any later text blocks are
        // ignored. Other block types are skipped.
        foreach (var block in root.GetProperty("content").EnumerateArray())
        {
            // A text block whose "text" is JSON null yields an empty string rather than null, so
            // it is not treated as a missing answer.
            if (block.ValueKind == JsonValueKind.Object &&
                block.TryGetProperty("type", out var type) &&
                type.ValueKind == JsonValueKind.String &&
                string.Equals(type.GetString(), "text", StringComparison.OrdinalIgnoreCase))
                return block.GetProperty("text").GetString() ?? string.Empty;
        }

        // Returning null tells the caller that the answer had no usable text.
        Logger.LogWarning("Anthropic returned no text block in its answer.");
        return null;
    }

    protected override string? ExtractErrorMessage(string responseBody)
    {
        // Any failure, such as a body that is not JSON or has no error.message, yields null
        // instead of throwing.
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
    /// A 400 without "credit balance" in the body falls through to Unknown. A 529 reaches the &gt;=
    /// 500 arm and becomes Server.
    /// </summary>
    protected override TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody)
        => status switch
        {
            HttpStatusCode.Unauthorized => TranslationErrorKind.Auth,
            HttpStatusCode.Forbidden => TranslationErrorKind.Forbidden,
            // "Your credit balance is too low to access the Anthropic API": the key is
            // fine, the account is out of funds, which is the fix the user needs.
            HttpStatusCode.BadRequest when responseBody.Contains("credit balance", StringComparison.OrdinalIgnoreCase)
                => TranslationErrorKind.QuotaExhausted,
            HttpStatusCode.NotFound => TranslationErrorKind.ModelNotFound,
            HttpStatusCode.TooManyRequests => TranslationErrorKind.RateLimited,
            // 529 ("overloaded") is Anthropic-specific and HttpStatusCode has no name for it.
            _ when (int)status >= 500 => TranslationErrorKind.Server,
            _ => TranslationErrorKind.Unknown,
        };

    /// <summary>
    /// RateLimited, Server and Unknown have no hint, so null is returned for them.
    /// </summary>
    protected override string? GetHint(TranslationErrorKind kind)
        => kind switch
        {
            TranslationErrorKind.Auth => "Set a valid key with 'aisrt setup' (or \"Anthropic:ApiKey\" in the configuration), or use --provider ollama to translate locally for free.",
            // 403 is not only a bad key: the key's organization can be restricted from it.
            TranslationErrorKind.Forbidden => "The key is valid but not allowed to use this API. Check its permissions in the Anthropic Console, or use --provider ollama to translate locally for free.",
            TranslationErrorKind.QuotaExhausted => "Your Anthropic account has no credit left: buy credits on the Plans & Billing page at https://console.anthropic.com/settings/billing, or use --provider ollama to translate locally for free.",
            TranslationErrorKind.ModelNotFound => $"The model \"{Model}\" is not available for this account. Check \"Anthropic:Model\" in appsettings.json.",
            _ => null
        };

    public override async Task PreflightAsync(CancellationToken ct)
    {
        Logger.LogInformation("Checking Anthropic API access...");
        var response = await SendPreflightGetAsync(ModelUri, "The Anthropic API could not be reached. Check your internet connection.", ct);
        // Any 2xx status means the key and the model are both usable.
        if ((int)response.Status is >= 200 and <= 299)
            return;

        // The same classification and hint path as a failed translation request reports the
        // failure.
        throw BuildFailure(response.Status, response.Body);
    }
}
