using System.Text;
using System.Text.RegularExpressions;
using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// An Advanced SubStation Alpha (.ass) file: parse its Dialogue lines, translate only
/// their text, and write the file back with everything else — styles, timing,
/// leading override tags — as it was.
/// </summary>
public sealed partial class AssDocument
{
    // A whole {...} override block including its braces.
    // Used to strip the inline override blocks from a text field.
    [GeneratedRegex(@"\{[^}]*\}")]
    private static partial Regex OverrideBlockRegex();

    // Override tags that toggle a style attribute per run: {\b1} ... {\b0} is how a
    // stylist marks a name or a song title. There is no SRT equivalent of a run, so
    // each toggle becomes the HTML tag SRT reads back on re-translation, and the tags
    // the back-translation contains are turned back into these on save.
    [GeneratedRegex(@"\\([ibu])([01])")]
    private static partial Regex StyleToggleRegex();

    // Drawing commands (\p1 ... \p0): the text is a vector drawing, not translatable.
    [GeneratedRegex(@"\\p[1-9]")]
    private static partial Regex DrawingRegex();

    [GeneratedRegex(@"</?([ibu])>")]
    private static partial Regex HtmlToggleRegex();

    private readonly string[] _lines;
    private readonly List<DialogueLine> _dialogues;
    private readonly Encoding _encoding;

    private AssDocument(
        string[] lines,
        List<DialogueLine> dialogues,
        int droppedTagLines,
        Encoding encoding)
    {
        _lines = lines;
        _dialogues = dialogues;
        DroppedTagLines = droppedTagLines;
        _encoding = encoding;
    }

    /// <summary>
    /// Dialogue lines with an inline override block holding a tag other than a b/i/u
    /// toggle: such tags are dropped from the text, and the count lets the caller warn.
    /// </summary>
    public int DroppedTagLines { get; }

    public static AssDocument Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Encoding encoding = bytes switch
        {
            [0xFF, 0xFE, ..] => new UnicodeEncoding(false, true),
            [0xFE, 0xFF, ..] => new UnicodeEncoding(true, true),
            [0xEF, 0xBB, 0xBF, ..] => new UTF8Encoding(true),
            _ => new UTF8Encoding(false),
        };
        // The decoding skips the BOM bytes, and the same encoding is kept so the save writes the
        // same BOM and byte order back.
        var preamble = encoding.GetPreamble().Length;
        var content = encoding.GetString(bytes, preamble, bytes.Length - preamble);

        // Splitting on '\n' then trimming '\r' accepts both LF and CRLF files; the save always
        // joins with CRLF.
        var lines = content.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var dialogues = new List<DialogueLine>();
        var inEvents = false;
        string[]? format = null;
        var droppedTagLines = 0;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimStart();
            // Any section header resets the state, so only lines under [Events] are read; Format
            // and Dialogue lines elsewhere are ignored.
            if (line.StartsWith('['))
            {
                inEvents = line.StartsWith("[Events]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inEvents)
                continue;

            if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase))
            {
                // The slice drops the 7 characters of "Format:"; a later Format line replaces the
                // earlier one for the lines that follow.
                format = line[7..].Split(',').Select(f => f.Trim()).ToArray();
                continue;
            }

            if (format is null || !line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
                continue;

            // The text field is last, so split into only as many fields as the Format
            // line names: a comma inside the text must not break the fields before it.
            var textField = Array.FindIndex(format, f => f.Equals("Text", StringComparison.OrdinalIgnoreCase));
            var startField = Array.FindIndex(format, f => f.Equals("Start", StringComparison.OrdinalIgnoreCase));
            var endField = Array.FindIndex(format, f => f.Equals("End", StringComparison.OrdinalIgnoreCase));
            // Lines are only taken when Text is the last Format field; otherwise the count-limited
            // split could not isolate it, so they are skipped.
            if (textField != format.Length - 1)
                continue;

            var colon = lines[i].IndexOf(':');
            // The count limit keeps commas in the last field: with Format "Layer, Start, End,
            // Style, Text" and text "Hi, there", Split gives 5 fields, the last "Hi, there".
            var fields = lines[i][(colon + 1)..].Split(',', format.Length);
            if (fields.Length != format.Length)
                continue; // A short line is left untouched.

            var rawText = fields[^1];
            // The prefix is the raw line up to the text field, untrimmed, so the leading
            // whitespace, field spacing and "Dialogue:" label are written back exactly.
            var prefix = lines[i][..(lines[i].Length - rawText.Length)];

            if (DrawingRegex().IsMatch(rawText))
                continue; // A vector drawing, not text.

            var (leadingTags, plainText, dropped) = SplitText(rawText);
            // Lines whose text is only override blocks or whitespace are skipped, so block
            // numbering counts only translatable lines.
            if (string.IsNullOrWhiteSpace(plainText))
                continue;

            if (dropped)
                droppedTagLines++;

            dialogues.Add(new DialogueLine(
                LineIndex: i,
                Prefix: prefix,
                LeadingTags: leadingTags,
                Start: startField >= 0 ? fields[startField].Trim() : "0:00:00.00",
                End: endField >= 0 ? fields[endField].Trim() : "0:00:00.00",
                PlainText: plainText));
        }

        // A file with an [Events] section but no Format line is rejected, even if it has Dialogue
        // lines.
        if (format is null)
            throw new InvalidOperationException($"{Path.GetFileName(path)} has no [Events] section with a Format line: not an .ass file AiSrt can read.");

        return new AssDocument(lines, dialogues, droppedTagLines, encoding);
    }

    public List<SubtitleBlock> ToBlocks() => _dialogues
        .Select((d, i) => new SubtitleBlock
        {
            Index = i + 1,
            Time = $"{d.Start} --> {d.End}",
            // Each \N (or \n) break becomes its own text line.
            TextLines = d.PlainText
                .Split(["\\N", "\\n"], StringSplitOptions.None)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToList(),
        })
        .ToList();

    public async Task SaveTranslatedAsync(
        string path,
        IReadOnlyList<string> translations,
        CancellationToken ct)
    {
        // Translations map to dialogues by position, so a count mismatch would shift every line;
        // it is rejected before anything is written.
        if (translations.Count != _dialogues.Count)
            throw new ArgumentException($"Expected {_dialogues.Count} translations, got {translations.Count}.", nameof(translations));

        // The loaded lines stay untouched, so the same document can be saved again with other
        // translations.
        var lines = (string[])_lines.Clone();
        for (var i = 0; i < _dialogues.Count; i++)
        {
            var d = _dialogues[i];
            lines[d.LineIndex] = d.Prefix + d.LeadingTags + ToAssText(translations[i]);
        }

        await File.WriteAllTextAsync(path, string.Join("\r\n", lines), _encoding, ct);
    }

    /// <summary>
    /// The leading <c>{...}</c> blocks, if any (positioning/style override tags: kept
    /// verbatim), and the text with the remaining inline overrides stripped. The b/i/u
    /// toggles are the exception: <see cref="StyleToggleRegex"/> finds them and each is
    /// rewritten as its HTML equivalent so they travel through SRT. Any other override
    /// tag is dropped.
    /// </summary>
    private static (string LeadingTags, string PlainText, bool Dropped) SplitText(string rawText)
    {
        // Advanced SubStation Alpha override blocks contain backslash tags ({\pos(...)},
        // {\i1}, {\fad(...)}) that must not reach the translator as text.
        var i = 0;
        // An unclosed leading '{' stops the scan; the rest, brace included, is kept as text and
        // not as a tag.
        while (i < rawText.Length && rawText[i] == '{')
        {
            var end = rawText.IndexOf('}', i);
            if (end < 0)
                break;

            i = end + 1;
        }

        var leadingTags = rawText[..i];
        // A per-run toggle ({\b1}...{\b0}) is its own override block: its tags are stripped
        // from the text like any other, except the style ones, which are remembered as
        // inline <b>/<i>/<u> and written back as override blocks in ToAssText.
        var dropped = false;
        var plainText = OverrideBlockRegex().Replace(rawText[i..], match =>
        {
            var toggles = StyleToggleRegex().Matches(match.Value);
            // Anything in the block besides the toggles is lost: count the line.
            if (StyleToggleRegex().Replace(match.Value[1..^1], string.Empty).Trim().Length > 0)
                dropped = true;
            return string.Concat(toggles.Select(t =>
                t.Groups[2].Value == "1" ? $"<{t.Groups[1].Value}>" : $"</{t.Groups[1].Value}>"));
        })
            .Replace(@"\h", " ");
        return (leadingTags, plainText, dropped);
    }

    /// <summary>
    /// Turns a stored translation into Advanced SubStation Alpha text: line breaks become
    /// \N, and newlines are collapsed so a stray one (a model answering an idiom with two
    /// lines) does not split the Dialogue row in two. Braces would open an override
    /// block (the renderer strips one, eating the rest), so they are parenthesised. The
    /// style toggles the back-translation carries (HTML b/i/u) are written back as their
    /// {\b}/{\i}/{\u} override blocks.
    /// </summary>
    private static string ToAssText(string translation)
    {
        var text = translation.Replace("\r\n", "\n").Replace("\\n", "\n").Trim();
        text = HtmlToggleRegex().Replace(text, match =>
            match.Value.StartsWith("</", StringComparison.Ordinal) ? $"{{\\{match.Groups[1].Value}0}}" : $"{{\\{match.Groups[1].Value}1}}");
        // Every brace is parenthesised first, then the six toggle forms made above are turned back
        // into override blocks, so only those survive as tags.
        text = text.Replace("{", "(").Replace("}", ")")
            .Replace("(\\i0)", "{\\i0}").Replace("(\\i1)", "{\\i1}")
            .Replace("(\\b0)", "{\\b0}").Replace("(\\b1)", "{\\b1}")
            .Replace("(\\u0)", "{\\u0}").Replace("(\\u1)", "{\\u1}");
        // Empty lines are dropped, so a translation of only blank lines writes an empty text
        // field.
        return string.Join(@"\N", text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0));
    }

    private sealed record DialogueLine(
        int LineIndex,
        string Prefix,
        string LeadingTags,
        string Start,
        string End,
        string PlainText);
}
