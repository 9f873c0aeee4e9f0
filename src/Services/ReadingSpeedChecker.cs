using System.Globalization;
using System.Text.RegularExpressions;
using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Finds the subtitles shown too briefly for their length (characters per second, from their
/// time line), asks the provider to condense them, and reports those still too fast.
/// </summary>
public sealed partial class ReadingSpeedChecker
{
    // How many of the fastest subtitles the report names.
    private const int ReportedExamples = 5;

    // Formatting tags (<i>, </b>, <font ...>) are not read, so they are not counted.
    [GeneratedRegex("<[^>]*>")]
    private static partial Regex TagRegex();

    // A bracketed length the model echoed back despite the instruction.
    [GeneratedRegex(@"^\[\d+\]\s*")]
    private static partial Regex EchoedLengthRegex();

    private readonly ILogger _logger;
    private readonly double _maxCharsPerSecond;
    private readonly string _condenseSystemPrompt;
    private readonly string _condenseInstruction;

    public ReadingSpeedChecker(ILogger logger, double maxCharsPerSecond, string condenseSystemPrompt, string condenseInstruction)
    {
        _logger = logger;
        _maxCharsPerSecond = maxCharsPerSecond;
        _condenseSystemPrompt = condenseSystemPrompt;
        _condenseInstruction = condenseInstruction;
    }

    /// <summary>
    /// The positions (in <paramref name="blocks"/>) of the blocks above the characters-per-second
    /// limit. A block whose time line cannot be read, or lasts no time, is not measured.
    /// </summary>
    public List<int> FindSlowBlocks(IReadOnlyList<SubtitleBlock> blocks) =>
        Enumerable.Range(0, blocks.Count)
            .Where(i => Duration(blocks[i]) is { } seconds && TextLength(blocks[i]) / seconds > _maxCharsPerSecond)
            .ToList();

    /// <summary>
    /// Sends the slow blocks, batch by batch, as <c>[max] text</c> entries (max being the length
    /// their display time allows) and replaces the text of each block whose reply is shorter,
    /// wrapped to <paramref name="maxLineLength"/>. Returns how many blocks were shortened.
    /// </summary>
    public async Task<int> CondenseAsync(ITranslator translator, List<SubtitleBlock> blocks, IReadOnlyList<int> slow,
        int batchSize, int maxLineLength, CancellationToken ct)
    {
        var shortened = 0;
        _logger.LogInformation("Condensing {Count} subtitle(s) that are too fast to read...", slow.Count);

        foreach (var batch in slow.Chunk(batchSize))
        {
            var entries = batch.Select(i =>
                $"[{(int)(Duration(blocks[i])!.Value * _maxCharsPerSecond)}] {string.Join(" ", blocks[i].TextLines)}").ToList();
            var replies = await translator.CompleteBatchAsync(_condenseSystemPrompt, _condenseInstruction, entries, ct);

            // Replies pair with entries by position, so a batch with a missing or extra reply is
            // left as it was.
            if (replies.Count != batch.Length)
            {
                _logger.LogWarning("Condensing returned {Returned} text(s) for {Expected}: these subtitles are kept as they were.",
                    replies.Count, batch.Length);
                continue;
            }

            for (var j = 0; j < batch.Length; j++)
            {
                var block = blocks[batch[j]];
                var text = EchoedLengthRegex().Replace(replies[j], string.Empty);
                if (text.Length > 0 && TagRegex().Replace(text, string.Empty).Length < TextLength(block))
                {
                    block.TextLines = SrtParser.BreakLines(text, maxLineLength).Split('\n').ToList();
                    shortened++;
                }
            }
        }

        _logger.LogInformation("{Count} subtitle(s) condensed.", shortened);
        return shortened;
    }

    /// <summary>
    /// Logs how many blocks of <paramref name="fileName"/> are still above the limit, naming the
    /// fastest ones.
    /// </summary>
    public void Report(IReadOnlyList<SubtitleBlock> blocks, IReadOnlyList<int> slow, string fileName)
    {
        if (slow.Count == 0)
        {
            _logger.LogInformation("Reading speed of {File}: every subtitle is within {Max} characters per second.", fileName, _maxCharsPerSecond);
            return;
        }

        var fastest = slow
            .Select(i => (blocks[i].Index, Speed: TextLength(blocks[i]) / Duration(blocks[i])!.Value))
            .OrderByDescending(s => s.Speed)
            .Take(ReportedExamples)
            .Select(s => string.Create(CultureInfo.InvariantCulture, $"#{s.Index} ({s.Speed:0.#}/s)"));

        _logger.LogWarning(
            "{Count} of {Total} subtitle(s) in {File} are faster than {Max} characters per second, e.g. {Examples}.",
            slow.Count, blocks.Count, fileName, _maxCharsPerSecond, string.Join(", ", fastest));
    }

    private static int TextLength(SubtitleBlock block) =>
        TagRegex().Replace(string.Join(" ", block.TextLines), string.Empty).Length;

    /// <summary>
    /// Seconds between the two timestamps of the time line (.srt <c>00:00:01,500</c> or .ass
    /// <c>0:00:01.50</c>); null when they cannot be read or the block lasts no time.
    /// </summary>
    private static double? Duration(SubtitleBlock block)
    {
        var parts = block.Time.Split("-->");
        if (parts.Length != 2
            || !TryParseTimestamp(parts[0], out var start)
            // A time line may carry coordinates after the end time ("X1:..."), so only its first word is read.
            || !TryParseTimestamp(parts[1].Trim().Split(' ')[0], out var end))
        {
            return null;
        }

        var seconds = (end - start).TotalSeconds;
        return seconds > 0 ? seconds : null;
    }

    private static bool TryParseTimestamp(string text, out TimeSpan time) =>
        TimeSpan.TryParse(text.Trim().Replace(',', '.'), CultureInfo.InvariantCulture, out time);
}
