namespace AiSrt.Workflows;

/// <summary>The result of sorting the command-line arguments into inputs and scans.</summary>
/// <param name="Files">Everything that will be processed, in a stable order.</param>
/// <param name="Directories">The folders named on the command line (the --watch targets).</param>
/// <param name="Missing">Patterns that matched nothing — reported, not silently dropped.</param>
/// <param name="Scanned">
/// Files that came from directory scanning, as opposed to files named explicitly.
/// In translate mode a scanned subtitle that already is in the target language is
/// left alone: translating "de" to "fr" over a folder that already holds a French
/// subtitle should not rewrite it.
/// </param>
public sealed record ExpandedInputs(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> Missing,
    IReadOnlySet<string> Scanned);

/// <summary>
/// Turns the raw command-line arguments (or folders, or wildcard patterns) into a
/// list of candidate input files.
///
/// Filtering is by extension and by a few name markers of the tool's own output
/// and temporary files.
/// </summary>
public static class InputExpander
{
    public static ExpandedInputs Expand(IReadOnlyList<string> arguments, bool recursive)
    {
        var candidates = new List<string>();
        var directories = new List<string>();
        var missing = new List<string>();
        var scannedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var argument in arguments)
        {
            var current = argument.Trim();

            // An existing file wins over a directory or wildcard reading of the same text, and it
            // goes in unfiltered: named files skip the extension and artifact checks.
            if (File.Exists(current))
            {
                candidates.Add(Path.GetFullPath(current));
                continue;
            }

            if (Directory.Exists(current))
            {
                var root = Path.GetFullPath(current);
                directories.Add(root);
                var scanned = ScanDirectory(root, recursive);
                candidates.AddRange(scanned);
                scannedSet.UnionWith(scanned);
                continue;
            }

            // A pattern's matches are marked as scanned, not explicit, so a glob behaves like a
            // folder for the already-translated skip.
            if (current.IndexOfAny(['*', '?']) >= 0)
            {
                var matched = ExpandWildcard(current, recursive);
                if (matched.Count == 0)
                {
                    // A pattern that matched nothing is reported as missing but does not stop
                    // expansion of the other arguments.
                    missing.Add(current);
                }

                candidates.AddRange(matched);
                scannedSet.UnionWith(matched);
                continue;
            }

            // Not a file, not a directory, not a wildcard: nothing to process.
            missing.Add(current);
        }

        // A file named on the command line is never treated as scanned, even when a
        // folder or wildcard picked it up as well. Duplicates are removed only once
        // the whole candidate list exists.
        foreach (var path in arguments.Where(File.Exists))
        {
            scannedSet.Remove(Path.GetFullPath(path.Trim()));
        }

        var files = new List<string>();
        // Distinct keeps the first occurrence, so the order stays that of the arguments, with each
        // folder's contents in name order.
        files.AddRange(candidates.Distinct(StringComparer.OrdinalIgnoreCase));

        return new ExpandedInputs(files, directories, missing, scannedSet);
    }

    // Name fragments that mark the tool's own output and temporary files (backups,
    // converted or recovered copies, extracted audio). A directory scan leaves them
    // out so a run never reads its own output back in as a source.
    //
    // The comparison ignores case, so a case difference cannot slip a file through.
    private static readonly string[] OwnArtifactMarkers =
        [".bak.", ".aisrt.", "_temp_audio", ".converted.", ".recovered."];

    /// <summary>
    /// Media and subtitle files in one directory, sorted by name, with AiSrt's own
    /// output files left out.
    ///
    /// A sidecar subtitle whose video is also in the list is left out as well: that
    /// file already becomes a target of the video's run (extract/transcribe writes it
    /// next to the video), and feeding it in again makes one run for it and a second
    /// run trying to "translate" the output of the first.
    /// </summary>
    public static List<string> ScanDirectory(string directory, bool recursive)
    {
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // The "*" pattern lists every file; the extension filtering happens only in
        // SelectProcessable.
        return SelectProcessable(SafeEnumerate(directory, "*", option));
    }

    private static List<string> SelectProcessable(IEnumerable<string> paths)
    {
        // Artifacts are dropped before the video stems are built, so a temp or backup video never
        // hides a subtitle next to it.
        var candidates = paths
            .Where(path => !IsOwnArtifact(path))
            .Where(path => IsMedia(path) || IsSubtitle(path))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Videos keyed by their full directory+stem.
        var videoStems = candidates
            .Where(IsMedia)
            .Select(path => Path.Combine(
                Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only subtitles are dropped here; every media file stays in the list.
        return candidates
            .Where(path => IsMedia(path) || !BelongsToVideo(path, videoStems))
            .ToList();
    }

    private static List<string> ExpandWildcard(string pattern, bool recursive)
    {
        // Only the last path segment may hold wildcards; a wildcard in the directory part makes
        // Directory.Exists fail and the result is empty.
        var directory = Path.GetDirectoryName(pattern);
        var filePattern = Path.GetFileName(pattern);

        // A pattern with no directory part ("*.srt") means the current directory.
        var root = string.IsNullOrEmpty(directory)
            ? Directory.GetCurrentDirectory()
            : Path.GetFullPath(directory);

        if (!Directory.Exists(root) || filePattern.Length == 0)
        {
            return [];
        }

        // Media and subtitles only.
        return SelectProcessable(SafeEnumerate(
            root,
            filePattern,
            recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
    }

    /// <summary>
    /// Enumerates <paramref name="directory"/> one entry at a time, skipping anything
    /// the process cannot read (system folders, another user's profile) instead of
    /// letting a single access-denied path abort the whole scan.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(
        string directory, string pattern, SearchOption option)
    {
        // Lazy: the caller picks media and subtitle extensions out of this stream
        // file by file.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = option == SearchOption.AllDirectories,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
        // enumerationOptions is required for IgnoreInaccessible to take effect.
        return Directory.EnumerateFiles(directory, pattern, options);
    }

    // Recognises "<video name>.<lang>(.<variant>)?.srt" — but only when "<video name>"
    // is the video being processed, i.e. the full path minus its extension.
    private static bool BelongsToVideo(string subtitlePath, HashSet<string> videoStems)
    {
        var directory = Path.GetDirectoryName(subtitlePath)!;
        var name = Path.GetFileNameWithoutExtension(subtitlePath);

        // Walk the dot-separated suffixes: "film.fa.fr" is still film's subtitle into French.
        while (true)
        {
            // Example: film.fa.fr.srt checks film.fa.fr, then film.fa, then film, and matches
            // film.mkv in the same folder.
            if (videoStems.Contains(Path.Combine(directory, name)))
            {
                return true;
            }

            var stripped = Path.GetFileNameWithoutExtension(name);
            // The equal-length test stops once no dot is left. The empty-result test stops on
            // names such as ".fr", where stripping would leave nothing.
            if (stripped.Length == name.Length || stripped.Length == 0)
            {
                return false;   // no more suffix to peel off
            }

            name = stripped;    // drop the last dot-separated token, try again
        }
    }

    public static bool IsOwnArtifact(string path)
    {
        var name = Path.GetFileName(path);
        return OwnArtifactMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsMedia(string path) =>
        InputFileClassifier.IsMediaExtension(Path.GetExtension(path));

    public static bool IsSubtitle(string path) =>
        InputFileClassifier.IsSubtitleExtension(Path.GetExtension(path));
}
