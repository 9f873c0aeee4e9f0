using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace AiSrt.Services;

/// <summary>
/// Shared logic for OpenAI-compatible chat APIs: prompt construction, batched requests,
/// response parsing, token usage, and the Polly retry pipeline (429/5xx, up to maxRetries).
/// Concrete providers supply the wire details (URL, body, error extraction) via the hooks below.
/// </summary>
public abstract class TranslatorBase : ITranslator
{
    // Health checks must give up fast instead of waiting for the client's global timeout.
    private static readonly TimeSpan PreflightTimeout = TimeSpan.FromSeconds(10);

    protected readonly HttpClient HttpClient;
    protected readonly ILogger Logger;
    private readonly int _maxRetries;
    private readonly string _systemPromptTemplate;
    private readonly string _userInstructionPromptTemplate;
    private readonly ResiliencePipeline<ProviderResponse> _retryPipeline;

    // Cross-cutting state: every provider tracks the token usage of the requests it sends.
    public TokenUsage Usage { get; } = new();

    // Cross-cutting state: the model being used (set by concrete translators).
    protected string Model { get; set; }

    protected TranslatorBase(
        HttpClient httpClient,
        string model,
        int maxRetries,
        string systemPromptTemplate,
        string userInstructionPromptTemplate,
        ILogger logger)
    {
        HttpClient = httpClient;
        Model = model;
        _maxRetries = maxRetries;
        _systemPromptTemplate = systemPromptTemplate;
        _userInstructionPromptTemplate = userInstructionPromptTemplate;
        Logger = logger;

        // Retries handle only rate-limit and server errors plus HttpClient timeouts. With
        // exponential backoff from 2s the waits are 2s, 4s, 8s and so on; maxRetries 3 means at
        // most 4 sends in total.
        _retryPipeline = new ResiliencePipelineBuilder<ProviderResponse>()
            .AddRetry(new RetryStrategyOptions<ProviderResponse>
            {
                MaxRetryAttempts = _maxRetries,
                BackoffType = DelayBackoffType.Exponential,
                Delay = TimeSpan.FromSeconds(2),
                ShouldHandle = new PredicateBuilder<ProviderResponse>()
                    .HandleResult(r => IsRetryable(ClassifyError(r.Status, r.Body)))
                    // An HttpClient request timeout surfaces as TaskCanceledException with a
                    // TimeoutException inside — transient, so retry. Caller cancellation (Ctrl+C)
                    // has no timeout inner cause, so it is left to propagate.
                    .Handle<TaskCanceledException>(ex => ex.InnerException is TimeoutException),
                OnRetry = args =>
                {
                    // An exception outcome here can only be a timeout, because the predicate
                    // handles no other exception; otherwise the Result holds the retryable status.
                    if (args.Outcome.Exception is not null)
                    {
                        // AttemptNumber is zero-based, so 1 is added to log "1/3" on the first
                        // retry.
                        Logger.LogWarning("{Provider} request timed out ({Error}), retrying ({Attempt}/{Max}) after {Delay}s...",
                            ProviderName, args.Outcome.Exception.Message, args.AttemptNumber + 1, _maxRetries, args.RetryDelay.TotalSeconds);
                    }
                    else
                    {
                        Logger.LogWarning("{Provider} returned {StatusCode}, retrying ({Attempt}/{Max}) after {Delay}s...",
                            ProviderName, args.Outcome.Result.Status, args.AttemptNumber + 1, _maxRetries, args.RetryDelay.TotalSeconds);
                    }
                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    public string ModelName => Model;

    // Vision (OCR fallback) support: overridden by providers that can send images.
    public virtual bool SupportsVision => false;

    public abstract string ProviderName { get; }

    // Wire-format overrides implemented per provider.
    protected abstract string ChatUri { get; }

    // Reads token usage from the provider's response format; null if the response carries none.
    protected virtual (long PromptTokens, long CompletionTokens)? ExtractUsage(JsonElement root) => null;

    protected abstract JsonObject BuildRequestBody(string systemPrompt, string userPrompt);

    // Optional vision request with the PNG images attached; providers without vision throw.
    protected virtual JsonObject BuildVisionRequestBody(string systemPrompt, string userPrompt, IReadOnlyList<byte[]> pngImages)
        => throw new NotSupportedException($"{ProviderName} cannot read images.");

    protected abstract string ExtractContent(JsonDocument document);

    protected abstract string ExtractErrorMessage(string responseBody);

    protected abstract TranslationErrorKind ClassifyError(HttpStatusCode status, string responseBody);

    protected abstract string GetHint(TranslationErrorKind kind);

    // Checks the provider API is reachable and usable before any real work.
    public abstract Task PreflightAsync(CancellationToken ct);

    // Reads a count from the "usage" section of an OpenAI-compatible response; 0 when absent.
    protected static long ReadCount(JsonElement element, string property)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var count))
        {
            return count;
        }

        return 0;
    }

    public virtual string GetSystemPrompt(string sourceName, string targetName) =>
        string.Format(_systemPromptTemplate, sourceName, targetName);

    public string GetUserInstructionPrompt(string sourceName, string targetName) =>
        string.Format(_userInstructionPromptTemplate, sourceName, targetName);

    /// <summary>
    /// Sends a batch of subtitle blocks to the provider and parses its response into translated
    /// blocks. The model is instructed to reply with one translation per block, separated by a
    /// fixed delimiter; each reply is then mapped back onto the original block in order.
    /// <paramref name="extraInstructions"/> is appended to the user instruction.
    /// </summary>
    public async Task<List<string>> TranslateBatchAsync(
        List<SubtitleBlock> blocks,
        string sourceLang,
        string targetLang,
        CancellationToken ct,
        string? extraInstructions = null)
    {
        // Display names for the prompt (fallback: raw code on unknown languages).
        var sourceName = LanguageHelper.GetLanguageName(sourceLang) ?? sourceLang;
        var targetName = LanguageHelper.GetLanguageName(targetLang) ?? targetLang;

        // First request for all blocks of the batch.
        var result = await SendRequestAsync(blocks, sourceName, targetName, extraInstructions, ct);

        // Guard against the model dropping delimiters mid-batch: re-request the remaining blocks
        // up to 3 times before giving up. Already-translated results are preserved between retries.
        if (result.Count < blocks.Count)
        {
            const int maxRetries = 3;
            // Blocks are remapped by position, so the remainder always starts at result.Count.
            // Each retry resends only the tail, and a retry that returns nothing just uses up an
            // attempt.
            for (int attempt = 1; attempt <= maxRetries && result.Count < blocks.Count; attempt++)
            {
                // If an earlier reply held more segments than it was sent, result.Count can jump
                // past the missing ones; Skip then yields an empty list and the loop condition
                // already stops.
                var remainingBlocks = blocks.Skip(result.Count).ToList();
                Logger.LogWarning("Fewer translations returned ({Returned}/{Expected}), retrying {Missing} missing blocks ({Attempt}/{Max})...",
                    result.Count, blocks.Count, remainingBlocks.Count, attempt, maxRetries);

                var retryResult = await SendRequestAsync(remainingBlocks, sourceName, targetName, extraInstructions, ct);
                result.AddRange(retryResult);
            }

            // After all retries: pad with the untranslated source text plus the localized "translation
            // not found" notice, so the subtitle stays readable and the translation is still saved.
            if (result.Count < blocks.Count)
            {
                var notFound = LanguageHelper.GetTranslationNotFoundMessage(targetLang);
                Logger.LogWarning("Still {Missing} missing translations after {Max} retries, keeping original text with: {Fallback}", blocks.Count - result.Count, maxRetries, notFound);
                // Padding follows block order, so every missing slot gets the original lines of
                // its own block joined with newlines, with the notice on the last line.
                while (result.Count < blocks.Count)
                {
                    var missingText = string.Join("\n", blocks[result.Count].TextLines);
                    result.Add(missingText + "\n" + notFound);
                }
            }
        }

        // Extra segments, such as a split inside one reply, are dropped from the end so the caller
        // always gets exactly blocks.Count entries.
        if (result.Count > blocks.Count)
        {
            Logger.LogWarning("More translations returned ({Returned}) than expected ({Expected})", result.Count, blocks.Count);
            result = result.Take(blocks.Count).ToList();
        }

        return result;
    }

    private async Task<List<string>> SendRequestAsync(
        List<SubtitleBlock> blocks,
        string sourceName,
        string targetName,
        string? extraInstructions,
        CancellationToken ct)
    {
        // Flatten each block's (possibly multi-line) text into one segment; TranslateBatchAsync
        // remaps the replies back onto the blocks in order.
        var texts = blocks.Select(b => string.Join(" ", b.TextLines)).ToList();

        var userInstruction = GetUserInstructionPrompt(sourceName, targetName);
        // Whitespace-only extra instructions are ignored; others are trimmed and put on their own
        // line after the template text.
        if (!string.IsNullOrWhiteSpace(extraInstructions))
            userInstruction += "\n" + extraInstructions.Trim();

        var replies = await CompleteBatchAsync(GetSystemPrompt(sourceName, targetName), userInstruction, texts, ct);
        return replies.ToList();
    }

    /// <summary>
    /// The delimiter-batch request: each entry of <paramref name="texts"/> is followed by a
    /// <c>===END_BLOCK===</c> line and the reply is split on the same delimiter, so callers
    /// get one reply segment per input entry (in order). Throws <see cref="TranslationProviderException"/>
    /// on an HTTP failure; returns an empty list for a null message.
    /// </summary>
    public async Task<IReadOnlyList<string>> CompleteBatchAsync(
        string systemPrompt, string userInstruction, IReadOnlyList<string> texts, CancellationToken ct)
    {
        // The instruction comes first, then each text followed by the delimiter line. With two
        // texts the prompt is "instr\nA\n===END_BLOCK===\nB\n===END_BLOCK===\n".
        var sb = new StringBuilder();
        sb.AppendLine(userInstruction);
        foreach (var text in texts)
        {
            sb.AppendLine(text);
            sb.AppendLine("===END_BLOCK===");
        }
        var content = await SendAsync(BuildRequestBody(systemPrompt, sb.ToString()), ct);
        // The returned count can differ from texts.Count; TranslateBatchAsync corrects for both
        // too few and too many segments.
        return SplitSegments(content);
    }

    /// <summary>
    /// The multimodal send point for image-reading callers. Throws
    /// <see cref="TranslationProviderException"/> when the provider has no vision support or on an
    /// HTTP failure. Returns an empty list for a null message content.
    /// </summary>
    public async Task<IReadOnlyList<string>> CompleteVisionAsync(
        string systemPrompt, string userInstruction, IReadOnlyList<byte[]> pngImages, CancellationToken ct)
    {
        // The check happens before the body is built, so providers without vision raise
        // TranslationProviderException rather than the NotSupportedException from
        // BuildVisionRequestBody.
        if (!SupportsVision)
            throw new TranslationProviderException(TranslationErrorKind.Unknown,
                $"{ProviderName} cannot read images: choose another provider for \"Ocr:Vision:Provider\".");

        var content = await SendAsync(BuildVisionRequestBody(systemPrompt, userInstruction, pngImages), ct);
        return SplitSegments(content);
    }

    private async Task<string> SendAsync(JsonObject body, CancellationToken ct)
    {
        // The body is serialized once, but each attempt builds new StringContent because content
        // is disposed after every send.
        var json = body.ToJsonString();

        var response = await _retryPipeline.ExecuteAsync(async token =>
        {
            using var request = new StringContent(json, Encoding.UTF8, "application/json");
            using var httpResponse = await HttpClient.PostAsync(ChatUri, request, token);
            // The body is read inside the pipeline so the retry predicate can classify errors from
            // it, and so the response can be disposed before the next attempt.
            var responseBody = await httpResponse.Content.ReadAsStringAsync(token);
            return new ProviderResponse(httpResponse.StatusCode, responseBody);
        }, ct);

        Logger.LogDebug("{Provider} response ({Status}): {Body}", ProviderName, (int)response.Status, response.Body);

        // A non-2xx status reaches this point only when it was not retryable or the retries ran
        // out.
        if (!((int)response.Status >= 200 && (int)response.Status <= 299))
        {
            throw BuildFailure(response.Status, response.Body);
        }

        // A 2xx body that is not valid JSON throws JsonException from Parse, and it is not caught
        // here.
        using var doc = JsonDocument.Parse(response.Body);
        // Usage is recorded before content extraction, so tokens are still counted if
        // ExtractContent later throws.
        RecordUsage(doc.RootElement);

        return ExtractContent(doc);
    }

    private void RecordUsage(JsonElement root)
    {
        (long PromptTokens, long CompletionTokens)? usage;
        try
        {
            usage = ExtractUsage(root);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // Malformed usage section — count the request without tokens.
            usage = null;
        }
        // The last flag tells a request that reported zero tokens apart from one that reported
        // none at all.
        Usage.Add(usage?.PromptTokens ?? 0, usage?.CompletionTokens ?? 0, usage.HasValue);
    }

    // The model is expected to answer segment-by-segment, separated by the `===END_BLOCK===`
    // delimiter it is told about in the user instruction. Everything is trimmed, then blank
    // segments are discarded (e.g. a trailing empty segment).
    private static List<string> SplitSegments(string? messageContent) =>
        // `===END_BLOCK===` (the documented delimiter) and a hyphen variant small models invent.
        (messageContent is null ? Array.Empty<string>() : Regex.Split(messageContent, @"[=\-]{3,}END_BLOCK[=\-]{3,}"))
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>
    /// Normalized description of one provider response.
    /// </summary>
    protected readonly record struct ProviderResponse(HttpStatusCode Status, string Body);

    /// <summary>
    /// Turns an HTTP response failure into a <see cref="TranslationProviderException"/>:
    /// classify the error, extract the provider's message and append its localized status hint.
    /// </summary>
    protected TranslationProviderException BuildFailure(HttpStatusCode status, string responseBody)
    {
        // The same classifier drives both the retry predicate and the exception kind, so the two
        // always agree on the category of an error.
        var kind = ClassifyError(status, responseBody);
        var providerMessage = ExtractErrorMessage(responseBody);
        var hint = GetHint(kind);

        var message = new StringBuilder($"{ProviderName} error (HTTP {(int)status})");
        if (!string.IsNullOrWhiteSpace(providerMessage))
            message.Append(": ").Append(providerMessage.Trim());
        if (!string.IsNullOrWhiteSpace(hint))
            message.Append(' ').Append(hint);

        return new TranslationProviderException(kind, message.ToString());
    }

    /// <summary>
    /// A bounded GET for health checks: its own linked token with a <see cref="PreflightTimeout"/>
    /// deadline. A timeout (while the caller's token is not cancelled) or an
    /// <see cref="HttpRequestException"/> becomes a <see cref="TranslationProviderException"/> with
    /// <see cref="TranslationErrorKind.Unreachable"/>. A real cancellation of
    /// <paramref name="ct"/> still propagates. Health checks never go through the retry pipeline.
    /// </summary>
    protected async Task<ProviderResponse> SendPreflightGetAsync(
        string uri, string unreachableMessage, CancellationToken ct)
    {
        // The token is linked to the caller's, so both Ctrl+C and the 10s deadline cancel the GET,
        // and the catch filter below tells them apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(PreflightTimeout);
        try
        {
            // The GET is called directly without the retry pipeline, so a slow or failing service
            // is reported after one attempt.
            using var httpResponse = await HttpClient.GetAsync(uri, timeoutSource.Token);
            var responseBody = await httpResponse.Content.ReadAsStringAsync(timeoutSource.Token);
            return new ProviderResponse(httpResponse.StatusCode, responseBody);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TranslationProviderException(TranslationErrorKind.Unreachable, unreachableMessage);
        }
        catch (HttpRequestException ex)
        {
            throw new TranslationProviderException(TranslationErrorKind.Unreachable, $"{unreachableMessage} ({ex.Message})", ex);
        }
    }

    /// <summary>
    /// Other kinds such as Unknown or Unreachable fail at once, because retrying would give the
    /// same answer.
    /// </summary>
    private static bool IsRetryable(TranslationErrorKind kind) =>
        kind is TranslationErrorKind.RateLimited or TranslationErrorKind.Server;
}
