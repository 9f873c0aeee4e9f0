namespace AiSrt.Workflows;

using AiSrt.Helpers;
using AiSrt.Models;
using AiSrt.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Shared wiring for ffmpeg/ffprobe + OCR used by multiple commands.
/// </summary>
public static class MediaTools
{
    /// <summary>Creates the long-lived ffmpeg/ffprobe wrapper with a progress logger and optional OCR engine.</summary>
    /// <param name="logger">Logger used for download and ffmpeg progress messages.</param>
    /// <param name="configuration">Configuration supplying <c>Ffmpeg:DownloadUrl&lt;platform&gt;</c>.</param>
    /// <param name="ocr">OCR fallback wired for visual subtitles (use <see cref="CreateOcr"/>), or <see langword="null"/>.</param>
    /// <returns>The configured <see cref="FfmpegService"/>.</returns>
    public static FfmpegService CreateFfmpeg(ILogger logger, IConfiguration configuration, BitmapSubtitleOcrService? ocr = null) =>
        new(logger, configuration[$"Ffmpeg:DownloadUrl{RuntimeTarget.Os}"], ocr);

    /// <summary>Creates the OCR engine (Vision when selected, otherwise Tesseract) and wraps it in subtitle extraction.</summary>
    /// <param name="logger">Logger used for download progress messages.</param>
    /// <param name="configuration">Configuration supplying <c>Ocr:*</c>.</param>
    /// <param name="proofreader">Proofreader applied to OCR text.</param>
    /// <param name="providerOverride">Provider override passed to the Vision engine.</param>
    /// <returns>The engine and an optional disposable of the native instance to release at the end of the run.</returns>
    public static (BitmapSubtitleOcrService Ocr, IDisposable? Disposable) CreateOcr(ILogger logger, IConfiguration configuration, OcrTextProofreader proofreader, ProviderChoice providerOverride)
    {
        // Use the Vision backend when configuration selects it; otherwise fall back to Tesseract.
        ISubtitleOcrEngine engine;
        IDisposable? disposable = null;
        if (VisionOcrService.IsSelected(configuration))
        {
            // The Vision instance is both the engine and the returned disposable; the caller owns
            // releasing it at the end of the run. The Tesseract engine returns no disposable.
            var vision = new VisionOcrService(logger, configuration, providerOverride);
            engine = vision;
            disposable = vision;
        }
        else
        {
            // Page segmentation mode defaults to 6 when Ocr:PageSegMode is unset.
            engine = new TesseractOcrService(logger, configuration[TesseractOcrService.DownloadUrlKey], configuration["Ocr:TessdataBaseUrl"], configuration.GetInt("Ocr:PageSegMode", 6));
        }

        // Images are upscaled by a factor of 2 unless Ocr:UpscaleFactor says otherwise.
        var ocr = new BitmapSubtitleOcrService(logger, engine, configuration["Ocr:DefaultLanguage"], configuration.GetInt("Ocr:UpscaleFactor", 2), proofreader);
        return (ocr, disposable);
    }

    /// <summary>
    /// Converts a subtitle track to SRT via ffmpeg with cancellation and friendly error reporting.
    /// Returns the final output path with an exit code so commands can return it.
    /// </summary>
    /// <param name="logger">Logger for progress and failures.</param>
    /// <param name="configuration">Configuration supplying <c>Ffmpeg:DownloadUrl&lt;platform&gt;</c>.</param>
    /// <param name="subtitlePath">Input subtitle or media file path.</param>
    public static async Task<(int ExitCode, string? OutputPath)> ConvertSubtitleToSrtAsync(ILogger logger, IConfiguration configuration, string subtitlePath)
    {
        // No OCR engine is passed, so this conversion has no OCR fallback for visual subtitles.
        var ffmpeg = CreateFfmpeg(logger, configuration);

        // Scope for the whole conversion: its token is what ConvertToSrtAsync observes, and
        // IsUserCancelled tells a confirmed Ctrl+C apart from other cancellations.
        using var scope = new ConsoleCancellationScope(logger, "conversion");
        try
        {
            return (0, await ffmpeg.ConvertToSrtAsync(subtitlePath, scope.Token));
        }
        catch (OperationCanceledException) when (scope.IsUserCancelled)
        {
            // Exit code 2 marks a user cancellation; every other failure below returns 1.
            logger.LogWarning("Conversion was cancelled by the user (Ctrl+C confirmed).");
            return (2, null);
        }
        catch (OperationCanceledException e)
        {
            logger.LogError("Conversion stopped: request timed out or network failure ({Message})", e.Message);
            return (1, null);
        }
        catch (InvalidOperationException e)
        {
            logger.LogError("{Message}", e.Message);
            return (1, null);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Conversion failed");
            return (1, null);
        }
    }
}
