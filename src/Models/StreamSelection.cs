using System;

namespace AiSrt.Models;

/// <summary>
/// The `--stream` selector: every bitmap (PGS/VobSub) text track, or one track by
/// its ffmpeg STREAM index. Deliberately the absolute `0:s:<n>` index rather than
/// the track's position among subtitles — that's exactly the number already shown
/// against a track by `--srt srt` and `--doctor`, so the value typed here matches
/// what those commands print and never shifts because an audio track sits earlier
/// in the file.
/// </summary>
public readonly record struct StreamSelection(int? Index)
{
    /// <summary>
    /// Parses `0`, `1`, … or `all`. A non-negative integer pins one stream.
    ///
    /// A negative number, a fraction, or `97@0.5` is rejected on purpose: this
    /// tool only ever wants either "all" or a real stream index, and a leftover
    /// number quietly meaning something else would be a silent wrong-track bug.
    /// </summary>
    public static bool TryParse(string? value, out StreamSelection selection)
    {
        // Null and whitespace collapse to an empty string, which neither branch accepts, so they
        // fail the parse.
        var text = value?.Trim() ?? string.Empty;

        if (text.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // A null Index stands for "all" tracks, so default(StreamSelection) means "all" as
            // well.
            selection = new StreamSelection(null);
            return true;
        }

        // Leading and trailing blanks are trimmed first, so " 3 " yields index 3; "-1" and "1.5"
        // are rejected.
        if (int.TryParse(text, out var index) && index >= 0)
        {
            selection = new StreamSelection(index);
            return true;
        }

        // On failure the out value is default, which callers must not read as an "all" selection.
        selection = default;
        return false;
    }
}
