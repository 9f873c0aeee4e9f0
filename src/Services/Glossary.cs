using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Terms to translate the same way every time. The file holds one term a line:
/// <c>term = translation</c>, or the term alone for a name kept as it is; blank lines and
/// lines starting with <c>#</c> are ignored.
/// </summary>
public sealed class Glossary
{
    // The file looked for in the subtitle's folder and each parent when no --glossary is given.
    private const string SharedFileName = "aisrt-glossary.txt";
    private const string FileSuffix = ".glossary.txt";

    private readonly List<(string Term, string? Translation, Regex Pattern)> _entries;

    private Glossary(List<(string Term, string? Translation, Regex Pattern)> entries)
    {
        _entries = entries;
    }

    public static Glossary Load(string path, ILogger logger)
    {
        var entries = new List<(string Term, string? Translation, Regex Pattern)>();

        foreach (var line in File.ReadLines(path).Select(l => l.Trim()))
        {
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var equals = line.IndexOf('=');
            var term = (equals < 0 ? line : line[..equals]).Trim();
            var translation = equals < 0 ? null : line[(equals + 1)..].Trim();
            if (term.Length == 0)
            {
                logger.LogWarning("Glossary line ignored (no term before '='): {Line}", line);
                continue;
            }

            // A term matches as a whole word in any case: "Jedi" is found in "jedi," but not in "Jedis".
            entries.Add((term, string.IsNullOrEmpty(translation) ? null : translation,
                new Regex(@"(?<!\w)" + Regex.Escape(term) + @"(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)));
        }

        logger.LogInformation("Glossary {File}: {Count} term(s).", Path.GetFileName(path), entries.Count);
        return new Glossary(entries);
    }

    /// <summary>
    /// The glossary for <paramref name="subtitlePath"/> when none is given: <c>&lt;name&gt;.glossary.txt</c>
    /// (name being the file name without its language label, "movie" for movie.de.srt) or
    /// <c>aisrt-glossary.txt</c>, in the file's folder or the nearest parent holding one. Null when
    /// there is none.
    /// </summary>
    public static string? FindDefault(string subtitlePath)
    {
        var name = SubtitleFileNames.SplitLanguageSuffix(subtitlePath).BaseName + FileSuffix;

        for (var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(subtitlePath))!); directory != null; directory = directory.Parent)
        {
            foreach (var candidate in new[] { Path.Combine(directory.FullName, name), Path.Combine(directory.FullName, SharedFileName) })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The instruction naming the glossary terms that occur in <paramref name="lines"/>, one a
    /// line, or null when none does.
    /// </summary>
    public string? InstructionFor(IEnumerable<string> lines)
    {
        var text = string.Join("\n", lines);
        var found = _entries
            .Where(e => e.Pattern.IsMatch(text))
            .Select(e => e.Translation == null ? $"- \"{e.Term}\": keep as is" : $"- \"{e.Term}\": translate as \"{e.Translation}\"")
            .ToList();

        return found.Count == 0 ? null : "Use this glossary for the terms below, wherever they occur:\n" + string.Join("\n", found);
    }
}
