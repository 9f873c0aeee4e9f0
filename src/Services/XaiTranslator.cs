/*
 * Adapts the OpenAI-compatible translator base to xAI by supplying a default endpoint, parsing
 * error text from JSON bodies, refining error kinds and adding user hints. ClassifyError first
 * applies the xAI-specific rules, then falls back to the base result and can upgrade it, while
 * GetHint turns the final kind into advice. PreflightAsync uses the base's preflight GET and
 * IsModelListed to vet the key and model before translation starts.
 */
using System.Net;
using System.Text.Json;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

public sealed class XaiTranslator : OpenAiCompatibleTranslator
{
    /// <summary>
    /// A null, empty or whitespace-only baseUrl falls back to the fixed xAI endpoint; any other
    /// value is passed to the base unchanged.
    /// </summary>
    public XaiTranslator(
        HttpClient httpClient,
        string baseUrl,
        string model,
        double temperature,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
        : base(
            httpClient,
            string.IsNullOrWhiteSpace(baseUrl) ? "https://api.x.ai/v1" : baseUrl,
            model,
            temperature,
            maxRetries,
            systemPromptTemplate,
            userInstructionPromptTemplate,
            logger)
    {
    }

    public override string ProviderName => "xAI";

    /// <summary>
    /// Accepts either {"error":{"message":"..."}} or {"error":"..."}; any other shape, or a body
    /// that is not JSON, yields null instead of throwing.
    /// </summary>
    protected override string? ExtractErrorMessage(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("error", out var error))
            {
                return null;
            }

            // Example: {"error":{"message":"bad model"}} returns "bad model", while
            // {"error":{"code":5}} or an error value that is a number or array hits the default
            // arm and returns null.
            return error.ValueKind switch
            {
                JsonValueKind.Object when error.TryGetProperty("message", out var message) &&
                                       message.ValueKind == JsonValueKind.String =>
                    message.GetString(),
                JsonValueKind.String => error.GetString(),
                _ => null
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // xAI rejects an invalid key with 400 Bad Request mentioning the API key
    // rather than 401, so that signature is mapped to Auth here. Every other
    // status defers to the generic classification. Whether a 403 or 429 is a
    // credits problem is then judged from the message text of the body.
    protected override TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody)
    {
        // Runs before the base classification so this match wins over whatever the base maps a
        // plain 400 to; "Incorrect API key provided" qualifies because the test is a
        // case-insensitive substring search.
        if (status == HttpStatusCode.BadRequest &&
            responseBody.Contains("api key", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationErrorKind.Auth;
        }

        var kind = base.ClassifyError(status, responseBody);
        // A 429 whose body says "You have run out of credits" becomes QuotaExhausted, while a 429
        // without a marker stays RateLimited.
        if ((kind == TranslationErrorKind.Forbidden ||
             kind == TranslationErrorKind.RateLimited) &&
            IsQuotaError(responseBody))
        {
            return TranslationErrorKind.QuotaExhausted;
        }

        return kind;
    }

    // Words in an xAI error body that signal exhausted credits.
    private static readonly string[] QuotaMarkers =
    [
        "credit",
        "billing"
    ];

    /// <summary>
    /// Kinds without an arm get null; the ModelNotFound text reads the configured Model at call
    /// time.
    /// </summary>
    protected override string? GetHint(TranslationErrorKind kind) =>
        kind switch
        {
            TranslationErrorKind.Auth =>
                "Set a valid key with 'aisrt setup' (or \"Xai:ApiKey\" in the configuration), or use --provider ollama to translate locally for free.",
            TranslationErrorKind.QuotaExhausted =>
                "Your xAI account has no credit left: add credit at https://console.x.ai, or use --provider ollama to translate locally for free.",
            TranslationErrorKind.ModelNotFound =>
                $"The model \"{Model}\" is not available for this account. Check \"Xai:Model\" in appsettings.json.",
            _ => null
        };

    /// <summary>
    /// Plain case-insensitive substring search, so "credits" or "Billing" also match.
    /// </summary>
    private static bool IsQuotaError(string responseBody) =>
        QuotaMarkers.Any(marker =>
            responseBody.Contains(marker, StringComparison.OrdinalIgnoreCase));

    // Checks the key against GET /models before any subtitle cue is sent.
    // A successful listing that lacks the configured model only warns, and a
    // missing listing (404) is skipped; every other failure is thrown.
    public override async Task PreflightAsync(CancellationToken ct)
    {
        Logger.LogInformation("Checking xAI API access...");

        var response = await SendPreflightGetAsync(
            ModelsUri,
            "The xAI API could not be reached. Check your internet connection.",
            ct);

        if ((int)response.Status is >= 200 and <= 299)
        {
            // Compared with false rather than negated because IsModelListed returns null for an
            // unreadable listing, and in that case no warning is logged and the check still
            // passes.
            if (IsModelListed(response.Body) == false)
            {
                Logger.LogWarning(
                    "The model \"{Model}\" is not in the xAI model listing. Check \"Xai:Model\" in appsettings.json - continuing anyway.",
                    Model);
            }

            return;
        }

        // A 404 from ModelsUri lets translation proceed instead of failing the preflight.
        if (response.Status == HttpStatusCode.NotFound)
        {
            Logger.LogWarning(
                "xAI has no model listing at {Uri} to check the key against - continuing.",
                ModelsUri);
            return;
        }

        // Every remaining status, such as 401, 403, 429 or 5xx, becomes the exception that
        // BuildFailure builds from the raw status and body.
        throw BuildFailure(response.Status, response.Body);
    }

    /// <summary>
    /// Three-way result: true when some data entry's id equals Model ignoring case, false when data
    /// is an array with no match (an empty array included), and null when the body is not JSON or
    /// has no data array.
    /// </summary>
    private bool? IsModelListed(string listingBody)
    {
        try
        {
            using var document = JsonDocument.Parse(listingBody);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var entry in data.EnumerateArray())
            {
                // Entries that are not objects or lack a string id are skipped; with Model "ABC",
                // an id "abc" matches.
                if (entry.ValueKind == JsonValueKind.Object &&
                    entry.TryGetProperty("id", out var id) &&
                    id.ValueKind == JsonValueKind.String &&
                    string.Equals(id.GetString(), Model, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
