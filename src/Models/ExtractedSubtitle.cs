/*
 * Records an extracted subtitle file: its path, language, optional source stream index, and
 * whether OCR produced it.
 */
namespace AiSrt.Models;

public sealed record ExtractedSubtitle
{
    public required string FilePath { get; init; }
    public required string LanguageCode { get; init; }
    public int? StreamIndex { get; init; }
    public bool FromOcr { get; init; }
}
