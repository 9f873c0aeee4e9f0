using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Corrects the recognition errors of OCR text (a "l" read for an "I", a "0" for an "O", broken
/// words...) with the translation provider, in the language the text is written in.
///
/// The provider is set up on the first text to proofread, so a video without a bitmap track
/// costs nothing. When none can be set up, or it fails, a warning is logged once and the texts
/// are kept exactly as the OCR read them: proofreading never costs a subtitle.
/// </summary>
public sealed class OcrTextProofreader : IDisposable
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly ProviderChoice? _providerOverride;
    private TranslatorSetup? _setup;
    private bool _unavailable;

    private OcrTextProofreader(ILogger logger, IConfiguration configuration, ProviderChoice? providerOverride)
    {
        _logger = logger;
        _configuration = configuration;
        _providerOverride = providerOverride;
    }

    /// <summary>A proofreader for one video; the provider follows "Translation:Provider" unless overridden.</summary>
    public static OcrTextProofreader Create(ILogger logger, IConfiguration configuration, ProviderChoice? providerOverride)
        => new(logger, configuration, providerOverride);

    /// <summary>
    /// The texts, corrected, one per input text in the same order. Blank texts stay blank, and a
    /// batch whose reply does not pair up with it keeps its OCR text.
    /// </summary>
    public async Task<IReadOnlyList<string>> ProofreadAsync(IReadOnlyList<string> texts, string languageName, CancellationToken ct)
    {
        if (EnsureSetup() is not { } setup)
            return texts;

        // Blank texts are not sent: the reply splitter drops empty segments, so they could not
        // be paired back.
        var toSend = Enumerable.Range(0, texts.Count).Where(i => !string.IsNullOrWhiteSpace(texts[i])).ToList();
        var result = texts.ToArray();

        var systemPrompt = _configuration.FormatPrompt(
            "Prompts:OcrProofreadSystemPrompt",
            "You proofread subtitles in {0} that were read from images by OCR. You only fix recognition " +
            "errors: misread letters, digits or punctuation, and words broken or glued together. You never " +
            "translate, rephrase or comment the text.",
            languageName);
        var instruction = _configuration.FormatPrompt(
            "Prompts:OcrProofreadUserInstructionPrompt",
            "Correct the OCR errors in each subtitle below, which is written in {0}. Keep its line breaks, " +
            "and leave a subtitle unchanged when it has no error. Reply with one corrected subtitle per " +
            "input, in the same order, each followed by a line containing exactly ===END_BLOCK===.",
            languageName);

        _logger.LogInformation(
            "Proofreading {Count} OCR text(s) in {Language} with {Provider} ({Model})...",
            toSend.Count, languageName, setup.Translator.ProviderName, setup.Translator.ModelName);

        try
        {
            foreach (var batch in toSend.Chunk(setup.BatchSize))
            {
                var replies = await setup.Translator.CompleteBatchAsync(
                    systemPrompt, instruction, batch.Select(i => texts[i]).ToList(), ct);

                if (replies.Count != batch.Length)
                {
                    _logger.LogWarning(
                        "Proofreading returned {Returned} text(s) for {Expected}: these subtitles keep the text the OCR read.",
                        replies.Count, batch.Length);
                    continue;
                }

                for (var j = 0; j < batch.Length; j++)
                    result[batch[j]] = replies[j];
            }
        }
        catch (Exception ex) when (ex is TranslationProviderException or HttpRequestException)
        {
            // The provider is given up for the rest of this video; what it already corrected stays.
            _logger.LogWarning("OCR proofreading stopped ({Message}): the remaining text is kept as the OCR read it.", ex.Message);
            Dispose();
            _unavailable = true;
        }

        return result;
    }

    /// <summary>
    /// The provider's setup, built on first use; null, after one warning, when no provider is
    /// configured. The key is checked silently first, so a run that only extracts does not log a
    /// missing-key error.
    /// </summary>
    private TranslatorSetup? EnsureSetup()
    {
        if (_setup is not null || _unavailable)
            return _setup;

        var provider = TranslatorFactory.Resolve(_providerOverride, _configuration, _logger);
        if (provider is not null && TranslatorFactory.IsConfigured(provider, _configuration))
            _setup = TranslatorFactory.Create(provider, _configuration, _logger, biblical: false);

        if (_setup is null)
        {
            _unavailable = true;
            _logger.LogWarning(
                "No translation provider is set up ({Provider}): the OCR text is not proofread. Run 'aisrt setup' to add one.",
                provider?.Name ?? "none");
        }

        return _setup;
    }

    public void Dispose()
    {
        _setup?.Dispose();
        _setup = null;
    }
}
