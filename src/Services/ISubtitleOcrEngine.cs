namespace AiSrt.Services;

/// <summary>
/// Recognizer behind bitmap subtitles: images in, lines of text out.
/// </summary>
public interface ISubtitleOcrEngine
{
    /// <summary>Name for logs and configuration.</summary>
    string Name { get; }

    /// <summary>Whether it recognizes PNG files (<c>true</c>) or raw pixels (<c>false</c>).</summary>
    bool UsesPng { get; }

    /// <summary>Whether one engine recognizes any language.</summary>
    bool AcceptsAnyLanguage { get; }

    /// <summary>Whether its lines are worth proofreading afterwards.</summary>
    bool BenefitsFromProofreading { get; }

    /// <summary>Upscaling factor to use, given the configured one.</summary>
    int Upscale(int configured);

    /// <summary>
    /// Makes sure a later <see cref="RecognizeAsync"/> works: a no-op when it already does, or installs
    /// on first use.
    /// </summary>
    Task EnsureAvailableAsync(OcrLanguage language, CancellationToken ct);

    /// <summary>
    /// Recognized text, one entry per subtitle image, from pixel images or PNG files per
    /// <see cref="UsesPng"/>; blanks are empty.
    /// </summary>
    Task<IReadOnlyList<string>> RecognizeAsync(IReadOnlyList<string> imagePaths, OcrLanguage language, CancellationToken ct);
}
