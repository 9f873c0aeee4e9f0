using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// One translator for every OpenAI-compatible host, bundled preset or custom profile, remote
/// service or local runtime: the profile names the endpoint, the model and the label, and the
/// factory has already put its authentication headers on the client.
/// </summary>
public sealed class GenericOpenAiTranslator : OpenAiCompatibleTranslator
{
    private readonly OpenAiCompatibleProfile _profile;

    public GenericOpenAiTranslator(
        HttpClient httpClient,
        OpenAiCompatibleProfile profile,
        double? temperature,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
        // The factory only builds this translator for a profile with a base URL. A profile
        // without a model leaves it blank.
        : base(httpClient, profile.BaseUrl!, profile.Model ?? string.Empty, temperature, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger)
    {
        _profile = profile;
    }

    public override string ProviderName => _profile.Label;

    protected override JsonObject BuildRequestBody(string systemPrompt, string userPrompt) =>
        OmitBlankModel(base.BuildRequestBody(systemPrompt, userPrompt));

    protected override JsonObject BuildVisionRequestBody(string systemPrompt, string userPrompt,
        IReadOnlyList<byte[]> pngImages) =>
        OmitBlankModel(base.BuildVisionRequestBody(systemPrompt, userPrompt, pngImages));

    /// <summary>
    /// With no model configured the field is left out, so a local server (llama.cpp, vLLM,
    /// LM Studio) answers with the model it has loaded.
    /// </summary>
    private JsonObject OmitBlankModel(JsonObject body)
    {
        if (Model.Length == 0)
            body.Remove("model");
        return body;
    }

    /// <summary>
    /// Hosts differ in their error shape: the OpenAI envelope {"error":{"message":...}} comes
    /// first, then a bare {"error":"..."} and a top-level {"message":...} (Mistral, vLLM).
    /// </summary>
    protected override string? ExtractErrorMessage(string responseBody)
    {
        if (base.ExtractErrorMessage(responseBody) is { } message)
            return message;

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            foreach (var property in new[] { "error", "message" })
            {
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty(property, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                    return value.GetString();
            }
        }
        catch (JsonException)
        {
            // Plain text or HTML from a proxy: the caller's generic message is used.
        }

        return null;
    }

    /// <summary>
    /// 402 Payment Required is how OpenRouter and DeepSeek report an empty balance; every other
    /// status keeps the generic mapping.
    /// </summary>
    protected override TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody) =>
        status == HttpStatusCode.PaymentRequired
            ? TranslationErrorKind.QuotaExhausted
            : base.ClassifyError(status, responseBody);

    protected override string? GetHint(TranslationErrorKind kind) => kind switch
    {
        TranslationErrorKind.Auth =>
            $"Set a valid key with 'aisrt setup --provider {_profile.Name}' (or \"{_profile.Section}:ApiKey\" in the configuration).",
        TranslationErrorKind.Forbidden =>
            $"The key is valid but not allowed to use this model or endpoint. Check its permissions with {_profile.Label}.",
        TranslationErrorKind.QuotaExhausted =>
            $"Your {_profile.Label} account has no credit left: add credit, or use --provider ollama to translate locally for free.",
        TranslationErrorKind.ModelNotFound =>
            $"The model \"{Model}\" or the endpoint {BaseUrl} is not available. Check \"{_profile.Section}:Model\" and \"{_profile.Section}:BaseUrl\".",
        // A host that needs a model usually rejects a request without one as a plain 400.
        TranslationErrorKind.Unknown when Model.Length == 0 =>
            $"No model is set: if {_profile.Label} needs one, set \"{_profile.Section}:Model\".",
        _ => null
    };

    // Checks the endpoint and the key against GET /models before any subtitle is sent. A host
    // without a model listing (404) is not a failure; every other error stops the run here.
    public override async Task PreflightAsync(CancellationToken ct)
    {
        Logger.LogInformation("Checking {Provider} API access...", _profile.Label);

        var response = await SendPreflightGetAsync(ModelsUri,
            _profile.IsLocal
                ? $"{_profile.Label} could not be reached at {BaseUrl}. Check that it is running, or set \"{_profile.Section}:BaseUrl\"."
                : $"The {_profile.Label} API could not be reached. Check your internet connection.",
            ct);

        if ((int)response.Status is >= 200 and <= 299)
            return;

        if (response.Status == HttpStatusCode.NotFound)
        {
            Logger.LogWarning("{Provider} has no model listing at {Uri} to check against - continuing.",
                _profile.Label, ModelsUri);
            return;
        }

        throw BuildFailure(response.Status, response.Body);
    }
}
