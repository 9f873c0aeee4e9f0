using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Reads subtitle images with a vision-capable model, through the same providers that translate
/// the produced subtitles: no model is downloaded and no native library is loaded.
///
/// Each image is only a few lines of text, so the images are sent in batches (several per
/// request), and read one by one only when the model's answer doesn't match the batch.
/// </summary>
public sealed class VisionOcrService : ISubtitleOcrEngine, IDisposable
{
    private const string EmptyImageMarker = "[EMPTY]";
    private const int DefaultBatchSize = 8;

    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly ProviderChoice? _providerOverride;
    private TranslatorSetup? _setup;

    public VisionOcrService(ILogger logger, IConfiguration configuration, ProviderChoice? providerOverride)
    {
        _logger = logger;
        _configuration = configuration;
        _providerOverride = providerOverride;
    }

    /// <summary>
    /// Whether <c>Ocr:Engine</c> selects this backend. Decided from the configuration alone, so
    /// that choosing the backend doesn't require its key to be present first: a missing key is
    /// only reported when the engine actually runs.
    /// </summary>
    public static bool IsSelected(IConfiguration configuration)
        => string.Equals(configuration["Ocr:Engine"]?.Trim(), "vision", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Before EnsureAvailableAsync succeeds, no provider is known, so a generic name is shown.
    /// </summary>
    public string Name => _setup is { } setup ? $"{setup.Translator.ProviderName} ({setup.Translator.ModelName})" : "vision model";

    public bool UsesPng => true;

    /// <summary>The language is passed to the model as a hint, so any language is accepted.</summary>
    public bool AcceptsAnyLanguage => true;

    public bool BenefitsFromProofreading => false;

    /// <summary>Images are sent at their original size.</summary>
    public int Upscale(int configured) => 1;

    public async Task EnsureAvailableAsync(OcrLanguage language, CancellationToken ct)
    {
        // The setup is built once and reused; a failed attempt leaves it null so the next call
        // tries again.
        if (_setup is not null) return;

        // Ocr:Vision:Provider is used when set and no provider override was given;
        // otherwise Translation:Provider is used.
        string settingName = _providerOverride is null && !string.IsNullOrWhiteSpace(_configuration["Ocr:Vision:Provider"])
            ? "Ocr:Vision:Provider"
            : "Translation:Provider";
        // When an override is given, the setting name only labels the error message, since the
        // override takes precedence.
        var provider = TranslatorFactory.Resolve(_providerOverride, _configuration, _logger, settingName)
            ?? throw new InvalidOperationException(
                $"No usable provider for vision OCR: check \"{settingName}\".");

        // Ocr:Vision:Model lets reading use a different model than the one translating.
        IConfiguration configuration = _configuration;
        string? model = _configuration["Ocr:Vision:Model"]?.Trim();
        if (!string.IsNullOrEmpty(model))
        {
            // The in-memory entry is added last, so it wins over the provider's own model setting
            // without changing the shared configuration.
            configuration = new ConfigurationBuilder()
                .AddConfiguration(_configuration)
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    [$"{TranslatorFactory.SectionOf(provider)}:Model"] = model,
                })
                .Build();
        }

        TranslatorSetup setup = TranslatorFactory.Create(provider, configuration, _logger, biblical: false)
            ?? throw new InvalidOperationException(
                $"The vision OCR backend '{provider}' could not be set up (see above).");
        // A setup that can't read images or fails the preflight is disposed here, because it is
        // never stored and Dispose would not reach it.
        try
        {
            if (!setup.Translator.SupportsVision)
            {
                throw new InvalidOperationException(
                    $"{setup.Translator.ProviderName} cannot read images.");
            }
            await ProviderPreflight.EnsureAsync(setup.Translator, provider, ct);
        }
        catch
        {
            setup.Dispose();
            throw;
        }

        _setup = setup;
    }

    public async Task<IReadOnlyList<string>> RecognizeAsync(
        IReadOnlyList<string> imagePaths,
        OcrLanguage language,
        CancellationToken ct)
    {
        await EnsureAvailableAsync(language, ct);

        // A zero or negative batch size is raised to 1, which reads every image on its own.
        int batchSize = Math.Max(1, _configuration.GetInt("Ocr:Vision:BatchSize", DefaultBatchSize));

        // "und" stands for an undetermined language and gets a phrase the prompt can use; an
        // unknown code is passed as the code itself.
        string languageName = language.Iso1 == "und"
            ? "an unknown language"
            : LanguageHelper.GetLanguageName(language.Iso1) ?? language.Iso1;

        // For example, 20 images in batches of 8 give 3 requests; the fallback below can make the
        // real count higher, hence "about".
        int requests = (int)Math.Ceiling(imagePaths.Count / (double)batchSize);
        _logger.LogInformation(
            "Reading {Count} subtitle image(s) in {Language} with {Engine}: about {Requests} request(s).",
            imagePaths.Count, languageName, Name, requests);

        var texts = new List<string>(imagePaths.Count);
        var progress = new ConsoleProgress(_logger, "images", imagePaths.Count);
        (long inputBefore, long outputBefore) = _setup!.Translator.Usage.Snapshot();

        foreach (string[] batch in imagePaths.Chunk(batchSize))
        {
            ct.ThrowIfCancellationRequested();

            var images = new List<byte[]>(batch.Length);
            foreach (string path in batch)
            {
                images.Add(await File.ReadAllBytesAsync(path, ct));
            }

            IReadOnlyList<string> answers = await _setup.Translator.CompleteVisionAsync(
                SystemPrompt, Instruction(images.Count, languageName), images, ct);

            // The output must have one text per input image in the same order; a count match is
            // the only check that the model kept to that.
            if (answers.Count == images.Count)
            {
                texts.AddRange(answers.Select(Clean));
            }
            else
            {
                // A model that merges or splits the blocks loses track of which image says what:
                // read these images one by one instead.
                _logger.LogWarning(
                    "The vision model returned {Returned} text(s) for {Expected} image(s): reading them one by one.",
                    answers.Count, images.Count);
                foreach (byte[] image in images)
                {
                    IReadOnlyList<string> single = await _setup.Translator.CompleteVisionAsync(
                        SystemPrompt, Instruction(1, languageName), [image], ct);
                    // Joining the answer makes one image produce exactly one text, however many
                    // blocks the model returns for it.
                    texts.Add(Clean(string.Join("\n", single)));
                }
            }

            // Progress is reported per finished batch, not per image.
            progress.Report(texts.Count);
        }

        progress.Complete();
        (long inputAfter, long outputAfter) = _setup.Translator.Usage.Snapshot();
        _logger.LogInformation(
            "Vision OCR used {Input:N0} input / {Output:N0} output tokens.",
            inputAfter - inputBefore, outputAfter - outputBefore);
        return texts;
    }

    private string SystemPrompt => _configuration.GetPrompt(
        "Prompts:VisionOcrSystemPrompt",
        "You transcribe subtitles from images, exactly as they are written. You never translate, " +
        "correct, complete or comment the text.");

    /// <summary>
    /// {0} and {2} must stay in a custom prompt, since the count and the empty marker are what the
    /// output is checked and cleaned against.
    /// </summary>
    private string Instruction(int count, string languageName) => _configuration.FormatPrompt(
        "Prompts:VisionOcrUserInstructionPrompt",
        "The {0} image(s) above each show one subtitle, in order. The subtitles are in {1}. For " +
        "each image, write exactly the text it shows, keeping its line breaks and its punctuation. " +
        "If an image shows no readable text, write {2}. After the text of each image, write a " +
        "line containing exactly ===END_BLOCK===. Return exactly {0} block(s), one per image, and " +
        "nothing else.",
        count, languageName, EmptyImageMarker);

    /// <summary>Makes an empty image empty, whether or not the model wrote <c>[EMPTY]</c>.</summary>
    private static string Clean(string text)
    {
        string trimmed = text.Trim();
        // Case is ignored so "[empty]" is also treated as no text.
        return trimmed.Equals(EmptyImageMarker, StringComparison.OrdinalIgnoreCase) ? string.Empty : trimmed;
    }

    public void Dispose()
    {
        _setup?.Dispose();
        // Clearing the field lets a later call rebuild the setup instead of using a disposed one.
        _setup = null;
    }
}
