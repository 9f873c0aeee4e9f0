using System.Text;
using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// Writes subtitle blocks as a SubRip (.srt) file.
/// </summary>
public static class SrtWriter
{
    /// <summary>
    /// Writes the blocks (index, time line, text lines, blank line) in UTF-8 with CRLF line
    /// endings, replacing the file.
    /// </summary>
    public static async Task WriteAsync(string path, IEnumerable<SubtitleBlock> blocks, CancellationToken ct)
    {
        var sb = new StringBuilder();
        foreach (var block in blocks)
        {
            sb.Append(block.Index).Append("\r\n")
                .Append(block.Time).Append("\r\n");
            foreach (var line in block.TextLines)
            {
                sb.Append(line).Append("\r\n");
            }
            sb.Append("\r\n");
        }

        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8, ct);
    }

    /// <summary>
    /// An .srt timestamp, <c>hh:mm:ss,fff</c>; hours keep counting past 24.
    /// </summary>
    public static string FormatTimestamp(TimeSpan time) =>
        $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00},{time.Milliseconds:000}";
}
