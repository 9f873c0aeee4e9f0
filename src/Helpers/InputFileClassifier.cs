namespace AiSrt.Helpers;

/// <summary>
/// Classifies a single input file by its extension and, where the extension does not
/// settle it, by a sniff of its first bytes: NUL bytes mark binary content, a "-->"
/// marks SRT cues.
/// </summary>
public static class InputFileClassifier
{
    private static readonly HashSet<string> SubtitleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".srt",
    };

    private static readonly HashSet<string> ConvertibleSubtitleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ass", ".ssa", ".vtt", ".sub", ".sbv", ".smi", ".ttml", ".dfxp",
    };

    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mp4", ".avi", ".mov", ".webm", ".m4v", ".ts", ".m2ts", ".mts", ".mpg", ".mpeg",
        ".flv", ".wmv", ".vob", ".ogv", ".3gp", ".divx",
        ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wma",
    };

    public static bool IsMediaExtension(string extension)
    {
        return MediaExtensions.Contains(extension);
    }

    public static bool IsSubtitleExtension(string extension)
    {
        return SubtitleExtensions.Contains(extension) || ConvertibleSubtitleExtensions.Contains(extension);
    }

    public static InputFileKind Classify(string filePath)
    {
        // The extension keeps its leading dot, matching the sets, and is empty when the path has
        // none.
        string extension = Path.GetExtension(filePath);

        // A media extension is never reclassified by content.
        if (MediaExtensions.Contains(extension))
        {
            return InputFileKind.Media;
        }

        (
            bool readable,
            bool nulBytes,
            bool hasArrow
        ) = Sniff(filePath);

        // Checked before any extension rule, so an unopenable subtitle-named file is reported
        // Unreadable, never Unknown.
        if (!readable)
        {
            return InputFileKind.Unreadable;
        }

        if (ConvertibleSubtitleExtensions.Contains(extension))
        {
            // Convertible formats are textual by definition - content with NUL bytes
            // has been renamed.
            return (nulBytes, hasArrow) switch
            {
                (false, _) => InputFileKind.ConvertibleSubtitle,
                _ => InputFileKind.Unknown,
            };
        }

        if (SubtitleExtensions.Contains(extension))
        {
            return (nulBytes, hasArrow) switch
            {
                // Only text with a cue arrow is a real SRT; binary content or text
                // without any cue is a renamed or broken file.
                (false, true) => InputFileKind.Srt,
                _ => InputFileKind.Unknown,
            };
        }

        // Only reached for extensions in none of the sets.
        if (nulBytes)
        {
            // Binary content under an unknown extension is handed on as media.
            return InputFileKind.Media;
        }

        // NUL-free text with no cue arrow under an unknown extension cannot be placed.
        if (!hasArrow)
        {
            return InputFileKind.Unknown;
        }

        // Text with a cue arrow is treated as SRT whatever its extension.
        return InputFileKind.Srt;
    }

    private static (bool Readable, bool NulBytes, bool HasArrow) Sniff(string filePath)
    {
        // Only the first 8 KiB are inspected, so an arrow that first appears later is not seen.
        const int SniffSize = 8 * 1024;
        byte[] buffer = new byte[SniffSize];

        int read;
        try
        {
            using FileStream stream = File.OpenRead(filePath);
            // One read is not one chunk - a slow disk or network drive hands back a
            // few bytes and returns, so a short read must not be mistaken for EOF.
            read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be opened is reported as unreadable, not sniffed as empty.
            return (false, false, false);
        }

        // An empty file is readable but has neither NUL bytes nor an arrow, so an empty .srt
        // classifies as Unknown.
        if (read == 0)
        {
            return (true, false, false);
        }

        bool utf16Le = read >= 2 && buffer[0] == 0xFF && buffer[1] == 0xFE;
        bool utf16Be = read >= 2 && buffer[0] == 0xFE && buffer[1] == 0xFF;

        // UTF-16 text is full of NUL bytes, so a UTF-16 BOM exempts it from the binary test.
        bool nulBytes = !utf16Le && !utf16Be && Array.IndexOf(buffer, (byte)0, 0, read) >= 0;

        // Decode with the encoding the BOM names, UTF-8 otherwise.
        System.Text.Encoding encoding = utf16Be ? System.Text.Encoding.BigEndianUnicode
            : utf16Le ? System.Text.Encoding.Unicode
            : System.Text.Encoding.UTF8;

        // A UTF-8 BOM decodes into text and does not disturb the arrow search; a multi-byte
        // character cut at the 8 KiB edge only yields a replacement character.
        string sniff = encoding.GetString(buffer, 0, read);
        bool hasArrow = sniff.Contains("-->", StringComparison.Ordinal);

        return new(true, nulBytes, hasArrow);
    }
}
