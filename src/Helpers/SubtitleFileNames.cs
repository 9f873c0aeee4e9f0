using Microsoft.Extensions.Logging;

namespace AiSrt.Helpers;

/// <summary>
/// How aisrt names the subtitle files it produces and finds. A translation is the source subtitle's base name
/// with .&lt;target&gt;. inserted before .srt — a language-labelled "movie.de.srt" translates to "movie.en.srt"
/// (the source label is dropped), and an unlabelled "movie.srt" translates to "movie.en.srt" as well. The
/// legacy stacked name keeps the whole source name: "movie.de.srt" becomes "movie.de.en.srt".
/// </summary>
public static class SubtitleFileNames
{
    /// <summary>
    /// Splits a source path into the base name to build output names from and whether the source was already language
    /// labelled. "movie.de.srt" is ("movie", true). Otherwise "movie.srt" is returned as "movie" (false): a label is
    /// only recognised when it is a real language code.
    /// </summary>
    public static (string BaseName, bool Labelled) SplitLanguageSuffix(string sourcePath)
    {
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
        string suffix = Path.GetExtension(nameWithoutExtension);
        // A one-character suffix is just "." (or empty), so it is rejected before slicing off the
        // dot.
        if (suffix.Length <= 1 || !LanguageHelper.IsFileNameLanguageSuffix(suffix[1..]))
        {
            return (nameWithoutExtension, false);
        }

        // Strips the label: "movie.de.srt" gives "movie.de", then "movie".
        return (Path.GetFileNameWithoutExtension(nameWithoutExtension), true);
    }

    public static string TranslationPath(string sourcePath, string target, string extension)
    {
        (string baseName, _) = SplitLanguageSuffix(sourcePath);
        // The extension is appended as given, so callers pass it with its leading dot, e.g.
        // ".srt".
        return Path.Combine(DirectoryOf(sourcePath), baseName + "." + LanguageHelper.Normalize(target) + extension);
    }

    public static string StackedTranslationPath(string sourcePath, string target, string extension)
    {
        string directory = DirectoryOf(sourcePath);
        // Keeps any label: "movie.de.srt" with target "en" gives "movie.de.en.srt".
        string name = Path.GetFileNameWithoutExtension(sourcePath) + "." + LanguageHelper.Normalize(target) + extension;
        return Path.Combine(directory, name);
    }

    /// <summary>
    /// Canonical translation path plus the legacy stacked name, deduplicated — both identify the same "already done"
    /// output. For an unlabelled "shared.srt" the two ARE the same file: shared.en.srt.
    /// </summary>
    public static IReadOnlyList<string> TranslationCandidates(string sourcePath, string target, string extension)
    {
        return new List<string>
        {
            TranslationPath(sourcePath, target, extension),
            StackedTranslationPath(sourcePath, target, extension)
        }.Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
    }

    public static IEnumerable<string> VideoSubtitleCandidates(string videoPath, string target)
    {
        string directory = DirectoryOf(videoPath);
        string baseName = Path.GetFileNameWithoutExtension(videoPath);
        string languageCode = LanguageHelper.Normalize(target);

        // For "video.mkv" and target "en": video.en.srt, video.en.ass, video.und.en.srt,
        // video.und.en.ass, in that order.
        foreach (string name in new[] { $"{baseName}.{languageCode}", $"{baseName}.und.{languageCode}" })
        {
            yield return Path.Combine(directory, name + ".srt");
            yield return Path.Combine(directory, name + ".ass");
        }
    }

    /// <summary>
    /// "movie.en.srt" becomes "movie.en.bak.srt", keeping the extension so the backup is still
    /// recognised as a subtitle.
    /// </summary>
    public static string BackupPath(string path) =>
        Path.Combine(DirectoryOf(path), Path.GetFileNameWithoutExtension(path) + ".bak" + Path.GetExtension(path));

    public static void BackUp(string path, ILogger logger)
    {
        if (!File.Exists(path))
        {
            return;
        }

        string backup = BackupPath(path);
        try
        {
            // overwrite replaces an older backup, so only the most recent previous file is kept.
            File.Move(path, backup, overwrite: true);
            logger.LogInformation("Existing {File} backed up to {Backup}", Path.GetFileName(path), Path.GetFileName(backup));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rethrown rather than logged so the caller stops before writing over the original it
            // failed to preserve.
            throw new InvalidOperationException($"{Path.GetFileName(path)} already exists and could not be backed up ({ex.Message}); it was left untouched.", ex);
        }
    }

    /// <summary>
    /// GetFullPath first so a bare file name yields the current directory instead of an empty
    /// string.
    /// </summary>
    private static string DirectoryOf(string path) => Path.GetDirectoryName(Path.GetFullPath(path))!;
}
