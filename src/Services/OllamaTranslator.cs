using System.Text.Json;
using System.Text.Json.Nodes;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// A local Ollama server: translation goes through its OpenAI-compatible chat endpoint
/// (<c>{server}/v1/chat/completions</c>), the model check through its own listing
/// (<c>{server}/api/tags</c>). Nothing leaves the machine and no key is needed.
/// </summary>
public sealed class OllamaTranslator : OpenAiCompatibleTranslator
{
    /// <summary>Server root without trailing slash (e.g. http://localhost:11434).</summary>
    private readonly string _serverUrl;
    private readonly int _numCtx;
    private readonly string _formatInstruction;

    public OllamaTranslator(
        HttpClient httpClient,
        string baseUrl,
        string model,
        double temperature,
        int numCtx,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        string formatInstruction,
        ILogger logger)
        : base(httpClient, baseUrl.TrimEnd('/') + "/v1", model, temperature, maxRetries,
            systemPromptTemplate, userInstructionPromptTemplate, logger)
    {
        _serverUrl = baseUrl.TrimEnd('/');
        _numCtx = numCtx;
        _formatInstruction = formatInstruction;
    }

    public override string ProviderName => "Ollama";

    protected override string ModelsUri => $"{_serverUrl}/api/tags";

    /// <summary>
    /// Small local models merge, skip or comment blocks more often, so translation requests carry
    /// the strict format instruction after the system prompt. A blank instruction adds nothing.
    /// </summary>
    public override string GetSystemPrompt(string sourceName, string targetName)
    {
        var prompt = base.GetSystemPrompt(sourceName, targetName);
        return string.IsNullOrWhiteSpace(_formatInstruction) ? prompt : prompt + "\n" + _formatInstruction;
    }

    protected override JsonObject BuildRequestBody(string systemPrompt, string userPrompt) =>
        WithContextSize(base.BuildRequestBody(systemPrompt, userPrompt));

    protected override JsonObject BuildVisionRequestBody(string systemPrompt, string userPrompt,
        IReadOnlyList<byte[]> pngImages) =>
        WithContextSize(base.BuildVisionRequestBody(systemPrompt, userPrompt, pngImages));

    /// <summary>
    /// Ollama's default context window is small and a longer prompt is cut silently, which loses
    /// blocks: the configured size ("Ollama:NumCtx") is sent as Ollama's own num_ctx option.
    /// </summary>
    private JsonObject WithContextSize(JsonObject body)
    {
        body["options"] = new JsonObject { ["num_ctx"] = _numCtx };
        return body;
    }

    protected override string? GetHint(TranslationErrorKind kind) => kind switch
    {
        TranslationErrorKind.ModelNotFound =>
            $"Install it with: ollama pull {Model} (the installed models are listed by: ollama list), or set \"Ollama:Model\".",
        _ => null
    };

    // Checks that the server answers and that the model is installed before any subtitle is
    // sent: a local model that is missing will not appear by retrying.
    public override async Task PreflightAsync(CancellationToken ct)
    {
        Logger.LogInformation("Checking Ollama at {BaseUrl}...", _serverUrl);

        var response = await SendPreflightGetAsync(ModelsUri,
            $"Ollama is not running at {_serverUrl}. Start it (ollama serve), or set \"Ollama:BaseUrl\".", ct);

        if ((int)response.Status is < 200 or > 299)
            throw BuildFailure(response.Status, response.Body);

        if (IsInstalled(response.Body) == false)
            throw new TranslationProviderException(TranslationErrorKind.ModelNotFound,
                $"Ollama has no model \"{Model}\". {GetHint(TranslationErrorKind.ModelNotFound)}");
    }

    /// <summary>
    /// Reads {"models":[{"name":"llama3:latest"},...]}. A model named without a tag is Ollama's
    /// ":latest". Returns null when the listing cannot be read, so only a confirmed absence fails.
    /// </summary>
    private bool? IsInstalled(string listingBody)
    {
        var wanted = Model.Contains(':') ? Model : Model + ":latest";
        try
        {
            using var document = JsonDocument.Parse(listingBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("models", out var models) ||
                models.ValueKind != JsonValueKind.Array)
                return null;

            return models.EnumerateArray().Any(entry =>
                entry.ValueKind == JsonValueKind.Object &&
                entry.TryGetProperty("name", out var name) &&
                string.Equals(name.GetString(), wanted, StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
