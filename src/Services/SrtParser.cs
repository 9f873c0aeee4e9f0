using AiSrt.Models;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Reads SubRip (.srt) files into blocks, and wraps translated text into .srt lines.
/// </summary>
public static class SrtParser
{
    /// <summary>
    /// The blocks of an .srt file: an index line, a <c>--&gt;</c> time line and the text lines,
    /// blocks separated by blank lines. A UTF-8/UTF-16 BOM and CRLF or LF endings are accepted;
    /// a block without an index or a time line is logged and skipped.
    /// </summary>
    public static List<SubtitleBlock> Parse(string path, ILogger logger)
    {
        // ReadAllText detects and drops the BOM.
        var lines = File.ReadAllText(path).Replace("\r\n", "\n").Split('\n');
        var blocks = new List<SubtitleBlock>();
        var chunk = new List<string>();
        var chunkStart = 0;

        // The extra iteration past the last line closes the final chunk like a blank line.
        for (var i = 0; i <= lines.Length; i++)
        {
            if (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
            {
                if (chunk.Count == 0)
                {
                    chunkStart = i + 1;
                }
                chunk.Add(lines[i].TrimEnd());
                continue;
            }

            if (chunk.Count == 0)
            {
                continue;
            }

            if (chunk.Count >= 2 && int.TryParse(chunk[0].Trim(), out var index) && chunk[1].Contains("-->", StringComparison.Ordinal))
            {
                blocks.Add(new SubtitleBlock { Index = index, Time = chunk[1].Trim(), TextLines = chunk.Skip(2).ToList() });
            }
            else
            {
                logger.LogWarning("Skipping a malformed subtitle block at line {Line} of {File}: {Text}",
                    chunkStart, Path.GetFileName(path), chunk[0]);
            }

            chunk.Clear();
        }

        return blocks;
    }

    /// <summary>
    /// Wraps each line of <paramref name="text"/> at word boundaries so no line is longer than
    /// <paramref name="maxLineLength"/> (a single longer word keeps a line of its own). The line
    /// breaks the text already has are kept, blank lines are dropped, and lines are joined with LF.
    /// </summary>
    public static string BreakLines(string text, int maxLineLength)
    {
        var result = new List<string>();

        foreach (var line in text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var current = string.Empty;
            foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.Length > 0 && current.Length + 1 + word.Length > maxLineLength)
                {
                    result.Add(current);
                    current = word;
                }
                else
                {
                    current = current.Length == 0 ? word : current + " " + word;
                }
            }
            result.Add(current);
        }

        return string.Join("\n", result);
    }
}
