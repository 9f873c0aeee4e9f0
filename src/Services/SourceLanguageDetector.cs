using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Works out the language a subtitle file is written in: from the label in its name, or by
/// asking the model about a sample of its text.
/// </summary>
public static class SourceLanguageDetector
{
    // How many blocks, spread over the whole file, make the sample sent to the model.
    private const int SampleBlocks = 20;

    /// <summary>
    /// The normalized language label of a name like movie.de.srt, or null when the name carries
    /// none. "und" labels a file whose language is unknown, so it gives null too.
    /// </summary>
    public static string? FromFileName(string path)
    {
        var suffix = Path.GetExtension(Path.GetFileNameWithoutExtension(path));
        return suffix.Length > 1 && LanguageHelper.IsSupported(suffix[1..]) ? LanguageHelper.Normalize(suffix[1..]) : null;
    }

    /// <summary>
    /// Sends a sample of the text (blocks taken evenly from the whole file, since the first ones
    /// are often credits or music) as one entry and returns the supported language code the model
    /// answers with, or null when it names none.
    /// </summary>
    public static async Task<string?> DetectAsync(ITranslator translator, IReadOnlyList<SubtitleBlock> blocks,
        string systemPrompt, string userInstruction, ILogger logger, CancellationToken ct)
    {
        var step = Math.Max(1, blocks.Count / SampleBlocks);
        var sample = string.Join("\n", blocks
            .Where((_, i) => i % step == 0)
            .Take(SampleBlocks)
            .Select(b => string.Join(" ", b.TextLines))
            .Where(t => t.Length > 0));
        if (sample.Length == 0)
        {
            return null;
        }

        var replies = await translator.CompleteBatchAsync(systemPrompt, userInstruction, [sample], ct);
        var answer = replies.FirstOrDefault()?.Trim().Trim('.', '`', '"', '\'').Trim() ?? string.Empty;
        if (LanguageHelper.IsSupported(answer))
        {
            return LanguageHelper.Normalize(answer);
        }

        logger.LogWarning("Language detection: the model answered '{Answer}', which is not a supported language code.", answer);
        return null;
    }
}
