using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Base for providers speaking the OpenAI Chat Completions format
/// (POST to <c>{base}/chat/completions</c>): OpenAI itself and local GPU/CPU servers
/// (Ollama, LM Studio, llama.cpp, vLLM...).
/// Non-2xx statuses carry non-JSON bodies from the inference engines: classification and
/// message extraction stay tolerant instead of assuming an error envelope shape.
/// </summary>
public abstract class OpenAiCompatibleTranslator : TranslatorBase
{
    /// <summary>API base URL, without trailing slash (e.g. https://api.openai.com/v1).</summary>
    protected readonly string BaseUrl;

    /// <summary>
    /// Null means the request carries no temperature field, so the server default applies; 0 is
    /// sent as an explicit value.
    /// </summary>
    private readonly double? _temperature;

    protected OpenAiCompatibleTranslator(
        HttpClient httpClient,
        string baseUrl,
        string model,
        double? temperature,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
        : base(httpClient, model, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _temperature = temperature;
    }

    protected override string ChatUri => $"{BaseUrl}/chat/completions";

    /// <summary>Models listing endpoint; overridden by native-API providers (Ollama).</summary>
    protected virtual string ModelsUri => $"{BaseUrl}/models";

    protected override JsonObject BuildRequestBody(string systemPrompt, string userPrompt) =>
        BuildBody(new JsonArray(
            new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
            new JsonObject { ["role"] = "user", ["content"] = userPrompt }));

    public override bool SupportsVision => true;

    protected override JsonObject BuildVisionRequestBody(string systemPrompt, string userPrompt,
        IReadOnlyList<byte[]> pngImages)
    {
        // Multimodal user message: text first, then one image part per PNG (data URLs).
        JsonArray parts = new(new JsonObject { ["type"] = "text", ["text"] = userPrompt });
        // An empty image list still yields a valid request whose content array holds only the text
        // part.
        foreach (byte[] png in pngImages)
        {
            parts.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject
                {
                    ["url"] = "data:image/png;base64," + Convert.ToBase64String(png)
                }
            });
        }

        return BuildBody(new JsonArray(
            new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
            new JsonObject { ["role"] = "user", ["content"] = parts }));
    }

    private JsonObject BuildBody(JsonArray messages)
    {
        JsonObject body = new()
        {
            ["model"] = Model,
            ["messages"] = messages
        };

        // The field is added only when a value is set, since some compatible servers reject or
        // ignore unknown sampling values.
        if (_temperature is { } t)
            body["temperature"] = t;

        return body;
    }

    /// <summary>
    /// Assumes a well-formed 200 reply with at least one choice; a missing property or empty
    /// choices array throws rather than returning empty text.
    /// </summary>
    protected override string ExtractContent(JsonDocument document) =>
        document.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString()!;

    protected override (long PromptTokens, long CompletionTokens)? ExtractUsage(JsonElement root)
    {
        // Absent from some engines even on 200; token stats are then simply skipped.
        if (!root.TryGetProperty("usage", out JsonElement usage) ||
            usage.ValueKind != JsonValueKind.Object)
            return null;

        // Each count is read on its own, so one missing counter does not discard the other.
        return (ReadCount(usage, "prompt_tokens"), ReadCount(usage, "completion_tokens"));
    }

    protected override string? ExtractErrorMessage(string responseBody)
    {
        // Any parse failure or missing error.message yields null, so bodies that are plain text or
        // HTML from local engines fall back to the caller's generic message.
        try
        {
            using JsonDocument error = JsonDocument.Parse(responseBody);
            return error.RootElement
                .GetProperty("error")
                .GetProperty("message")
                .GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the status code decides the kind here; the body is left for subclasses that refine it.
    /// </summary>
    protected override TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody) =>
        status switch
        {
            HttpStatusCode.Unauthorized => TranslationErrorKind.Auth,
            HttpStatusCode.Forbidden => TranslationErrorKind.Forbidden,
            HttpStatusCode.NotFound => TranslationErrorKind.ModelNotFound,
            HttpStatusCode.TooManyRequests => TranslationErrorKind.RateLimited,
            HttpStatusCode.RequestTimeout => TranslationErrorKind.Server,
            _ => (int)status >= 500 ? TranslationErrorKind.Server : TranslationErrorKind.Unknown
        };
}
