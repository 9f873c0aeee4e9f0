namespace AiSrt.Services;

/// <summary>
/// The language a bitmap subtitle track is read in: its two-letter ISO 639-1 code (or "und"),
/// and the name of tesseract's language data for it, null when tesseract has none.
/// </summary>
public sealed record OcrLanguage(string Iso1, string? TesseractCode);
