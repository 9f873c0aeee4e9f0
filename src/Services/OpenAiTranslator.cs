using System.Net;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

public sealed class OpenAiTranslator : OpenAiCompatibleTranslator
{
    public OpenAiTranslator(
        HttpClient httpClient,
        string? baseUrl,
        string model,
        double? temperature,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
        : base(httpClient, string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1" : baseUrl, model, temperature, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger)
    {
    }

    public override string ProviderName => "OpenAI";

    protected override TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody)
    {
        // The base mapping runs first so only a 429 is ever reinterpreted as quota exhaustion.
        TranslationErrorKind kind = base.ClassifyError(status, responseBody);

        // OpenAI reports credit exhaustion as a 429 code insufficient_quota (or, for older
        // accounts, billing_hard_limit_reached): it is permanent, so the generic retry loop
        // would only hide it behind several attempts. Surface it as QuotaExhausted instead.
        if (kind == TranslationErrorKind.RateLimited && IsQuotaError(responseBody))
            kind = TranslationErrorKind.QuotaExhausted;

        return kind;
    }

    protected override string? GetHint(TranslationErrorKind kind) => kind switch
    {
        TranslationErrorKind.Auth =>
            "Set a valid key with 'aisrt setup' (or \"OpenAI:ApiKey\" in the configuration), or use --provider ollama to translate locally for free.",
        TranslationErrorKind.Forbidden =>
            "This often means a project key restricted to other endpoints. " +
            "Check the key permissions, or use --provider ollama to translate locally for free.",
        TranslationErrorKind.QuotaExhausted =>
            "Your OpenAI account has no credit left: add credit at https://platform.openai.com/settings/organization/billing, " +
            "or use --provider ollama to translate locally for free.",
        TranslationErrorKind.ModelNotFound =>
            $"The model \"{Model}\" is not available for this account. " +
            "Check \"OpenAI:Model\" in appsettings.json.",
        _ => null
    };

    /// <summary>
    /// Plain ordinal substring search works on any body, including ones whose JSON shape differs
    /// from the usual error envelope.
    /// </summary>
    private static bool IsQuotaError(string responseBody) =>
        responseBody.Contains("insufficient_quota", StringComparison.Ordinal) ||
        responseBody.Contains("billing_hard_limit_reached", StringComparison.Ordinal);

    public override async Task PreflightAsync(CancellationToken ct)
    {
        Logger.LogInformation("Checking OpenAI API access...");

        // GET /models is free and sufficient to validate the key before any paid call.
        ProviderResponse response = await SendPreflightGetAsync(ModelsUri,
            "The OpenAI API could not be reached. Check your internet connection.", ct);

        // Any 2xx counts as a valid key; the model list itself is not inspected, so a missing
        // model surfaces only on the first translation call.
        if ((int)response.Status is >= 200 and <= 299)
            return;

        // Building the failure reuses the same classification, message extraction and hint as a
        // translation error, so the user sees identical guidance.
        TranslationProviderException failure = BuildFailure(response.Status, response.Body);

        // A key scoped to other endpoints legitimately 403s on /models: keep going, because
        // the authentication that actually matters is validated by the translation call itself.
        if (failure.Kind == TranslationErrorKind.Forbidden)
        {
            Logger.LogWarning(
                "OpenAI refused the model listing used to check the key ({Message}). " +
                "This can be a key restricted to other endpoints - continuing.", failure.Message);
            return;
        }

        // Auth, quota, rate-limit and server failures stop the run here, before any paid request
        // is sent.
        throw failure;
    }
}
