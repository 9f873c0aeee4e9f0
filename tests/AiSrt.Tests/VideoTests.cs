/*
 * End-to-end tests that build short videos with ffmpeg, run the CLI on them against the shared
 * stub server, and check the exit code, the printed text and which subtitle files appear. Video
 * writes both subtitle sources into the temp dir and encodes them as tracks. Run adds the stub's
 * environment, then Srts and SubtitleStreams read the results back. Each test owns a TempDir that
 * is disposed when the test ends. The last theory calls MediaWorkflow.PickSourceTrack directly,
 * with no video.
 */
using System.Diagnostics;
using AiSrt.Workflows;

namespace AiSrt.Tests;

/// <summary>Videos: --streams, --extract, the automatic route (-t without a mode flag) and --mux.</summary>
public class VideoTests(StubServer server) : IClassFixture<StubServer>
{
    private const string English = "1\n00:00:00,500 --> 00:00:02,000\nHello there, how are you?\n\n2\n00:00:02,500 --> 00:00:04,000\nThis is the second line.\n";
    /// <summary>
    /// The ASS fixture's first Dialogue text contains commas; they stay part of the line because
    /// Text is the last Format field.
    /// </summary>
    private const string German = "[Script Info]\nScriptType: v4.00+\n\n[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n"
        + "Dialogue: 0,0:00:00.80,0:00:02.20,Default,,0,0,0,,Hallo, wie geht es dir?\nDialogue: 0,0:00:02.60,0:00:04.50,Default,,0,0,0,,Das ist die zweite Zeile.\n";

    /// <summary>A 3-second 64x48 video with a tone and one subtitle stream per language given
    /// ("eng" = the English .srt, anything else = the German .ass; null = no tag), as srt or mov_text.</summary>
    private static string Video(TempDir dir, string name, params string?[] languages)
    {
        // Both sources are written on every call, so any mix of languages finds its input file.
        dir.File("en.srt", English);
        dir.File("de.ass", German);
        // Inputs 0 and 1 are the generated picture and tone, so subtitle inputs start at index 2.
        // This is why the assertions name streams 2, 3 and 4.
        var args = new List<string> { "-f", "lavfi", "-i", "color=c=black:s=64x48:d=3", "-f", "lavfi", "-i", "sine=d=3" };
        foreach (var lang in languages) args.AddRange(["-i", lang == "eng" ? "en.srt" : "de.ass"]);
        // One map per input keeps input order as stream order: three languages give -map 0 through
        // -map 4.
        for (var i = 0; i < languages.Length + 2; i++) args.AddRange(["-map", $"{i}"]);
        // The codec follows the container: a .mp4 gets mov_text and anything else gets srt, which
        // ffprobe reports as subrip.
        args.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", "-c:s", name.EndsWith(".mp4") ? "mov_text" : "srt"]);
        // The -metadata:s:s index counts subtitle streams only, so i lines up with the position in
        // languages; a null entry gets no tag.
        for (var i = 0; i < languages.Length; i++)
            if (languages[i] is { } lang) args.AddRange([$"-metadata:s:s:{i}", $"language={lang}"]);
        args.Add(name);
        // ffmpeg runs inside the temp dir so the relative input and output names resolve there.
        Media.Ffmpeg(dir.Path, [.. args]);
        return name;
    }

    /// <summary>
    /// Only movie*.srt files are matched, so the en.srt input never counts. Ordinal order makes the
    /// expected arrays stable.
    /// </summary>
    private static string[] Srts(TempDir dir) =>
        Directory.GetFiles(dir.Path, "movie*.srt").Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    private Task<CliResult> Run(TempDir dir, string? stdin, params string[] args)
    {
        var env = server.Env("openai");
        // The Whisper model base URL is pointed at the stub's /status/404 path.
        env["AISRT_Whisper__ModelBaseUrl"] = server.Url + "/status/404";
        return Cli.RunAsync(dir.Path, env, stdin, args);
    }

    [Fact]
    public async Task Streams_lists_the_subtitle_tracks_and_the_extractable_count()
    {
        using var dir = new TempDir();
        // Tracks tagged eng, ger and none become streams 2, 3 and 4, which the CLI lists as en, de
        // and und.
        var r = await Run(dir, null, Video(dir, "movie.mkv", "eng", "ger", null), "--streams");
        Assert.Equal(0, r.Exit);
        Assert.Matches(@"Stream 2: subrip\s+en\s+\[extractable\]", r.Out);
        Assert.Matches(@"Stream 3: subrip\s+de\s+\[extractable\]", r.Out);
        Assert.Matches(@"Stream 4: subrip\s+und\s+\[extractable\]", r.Out);
        Assert.Contains("3 extractable, 0 not extractable", r.Out);
        // Listing streams must write no subtitle files.
        Assert.Empty(Srts(dir));
    }

    [Theory]
    // The question answered on stdin: one stream, then the offered translation answered "fr".
    [InlineData("3\nfr\n", "", "movie.de.srt,movie.fr.srt")]
    // No answer at all: every stream, and the translation question goes unanswered.
    [InlineData("", "", "movie.de.srt,movie.en.srt")]
    [InlineData(null, "--stream 2", "movie.en.srt")]
    // Both tracks translated to fr: the second one does not overwrite the first.
    [InlineData(null, "--stream all --translate-to fr", "movie.de.fr.srt,movie.de.srt,movie.en.srt,movie.fr.srt")]
    public async Task Extract_writes_the_chosen_tracks_and_translates_them(string? stdin, string options, string expected)
    {
        using var dir = new TempDir();
        // RemoveEmptyEntries makes an empty options string add no arguments.
        var r = await Run(dir, stdin, [Video(dir, "movie.mkv", "eng", "ger"), "--extract", .. options.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
        Assert.Equal(0, r.Exit);
        Assert.Equal(expected.Split(','), Srts(dir));
        // Content checks run only for files the case produced; the German text shows that the ASS
        // track was converted.
        if (dir.Exists("movie.de.srt")) Assert.Contains("Hallo, wie geht es dir?", dir.Read("movie.de.srt"));
        // The "[French] " prefix marks text that went through the stub's translation.
        if (dir.Exists("movie.fr.srt")) Assert.Contains("[French] ", dir.Read("movie.fr.srt"));
    }

    [Fact]
    public async Task Extracted_tracks_are_named_by_language_and_numbered_when_one_repeats()
    {
        using var dir = new TempDir();
        // The two eng tracks get .1 and .2 suffixes. The untagged third track is the German ASS,
        // because only "eng" selects en.srt.
        var r = await Run(dir, null, Video(dir, "movie.mkv", "eng", "eng", null), "--extract", "--stream", "all");
        Assert.Equal(0, r.Exit);
        Assert.Equal(["movie.en.1.srt", "movie.en.2.srt", "movie.und.srt"], Srts(dir));
        Assert.Contains("Das ist die zweite Zeile.", dir.Read("movie.und.srt"));
    }

    [Theory]
    // A track already in fr is extracted, not translated.
    [InlineData(new[] { "ger", "fre" }, "", "movie.fr.srt", "Hallo, wie geht es dir?")]
    // Otherwise the best track (English first) is extracted and translated.
    [InlineData(new[] { "ger", "eng" }, "", "movie.en.srt,movie.fr.srt", "[French] Hello there")]
    // ... or the one in the source language given.
    [InlineData(new[] { "ger", "eng" }, "-s de", "movie.de.srt,movie.fr.srt", "[French] Hallo")]
    // A pinned --stream wins over the ranking.
    [InlineData(new[] { "ger", "eng" }, "--stream 2", "movie.de.srt,movie.fr.srt", "[French] Hallo")]
    public async Task Automatic_route_reuses_a_track_in_the_target_or_translates_the_best_one(string[] languages, string options, string expected, string frText)
    {
        using var dir = new TempDir();
        // The languages array from the theory data fills Video's params directly.
        var r = await Run(dir, null, [Video(dir, "movie.mkv", languages), "-t", "fr", .. options.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
        Assert.Equal(0, r.Exit);
        Assert.Equal(expected.Split(','), Srts(dir));
        Assert.Contains(frText, dir.Read("movie.fr.srt"));
    }

    [Theory]
    [InlineData("movie.mkv", "movie.aisrt.mkv", "subrip")]
    [InlineData("movie.mp4", "movie.aisrt.mp4", "mov_text")]
    public async Task Mux_adds_the_translations_to_a_copy_of_the_video_language_tagged(string video, string output, string codec)
    {
        using var dir = new TempDir();
        var r = await Run(dir, null, Video(dir, video, "eng"), "-t", "fr,es", "--mux");
        Assert.Equal(0, r.Exit);
        Assert.Contains($"mux -> {output}", r.Out);
        // Each ffprobe line is codec,language: the source track stays eng, and the two
        // translations are tagged fre and spa.
        Assert.Equal([$"{codec},eng", $"{codec},fre", $"{codec},spa"], SubtitleStreams(Path.Combine(dir.Path, output)));
        // The input video is left unchanged, with its single subtitle track.
        Assert.Single(SubtitleStreams(Path.Combine(dir.Path, video)));
    }

    [Theory]
    [InlineData("movie.mkv --extract --stream 1", "--stream 1 cannot be extracted: no subtitle stream with index 1 in this file. Extractable stream indexes: 2, 3.")]
    [InlineData("bare.mkv --extract --stream 2", "--stream 2 cannot be extracted: bare.mkv has no subtitle stream at all.")]
    [InlineData("movie.mkv -t fr --stream 0", "--stream 0 cannot be used: it is not a subtitle stream AiSrt can read. Readable stream indexes: 2, 3.")]
    [InlineData("movie.mkv -t fr --stream all", "invalid --stream value 'all'. Expected a stream index ('all' needs --extract).")]
    [InlineData("movie.mkv --extract --stream -1", "invalid --stream value '-1'. Expected a stream index or 'all'.")]
    [InlineData("movie.mkv --streams --stream 2", "--stream only applies to a video, with --extract or without any mode flag.")]
    public async Task A_stream_that_cannot_be_read_is_refused(string args, string message)
    {
        using var dir = new TempDir();
        // The first token is the video name; "bare" gets no subtitle tracks, and the remaining
        // tokens go to the CLI.
        var r = await Run(dir, null, [Video(dir, args.Split(' ')[0], args.StartsWith("bare") ? [] : ["eng", "ger"]), .. args.Split(' ').Skip(1)]);
        Assert.Equal(1, r.Exit);
        // r.All is checked, which covers whichever output stream carries the error.
        Assert.Contains(message, r.All);
        // A refused stream must write no subtitle files.
        Assert.Empty(Srts(dir));
    }

    [Theory]
    // Explicit source first, then text before OCR, then English, then any language before und, then the lowest index.
    [InlineData("de", "2:en:Text 3:de:Ocr", 3)]
    [InlineData(null, "2:en:Ocr 3:de:Text", 3)]
    [InlineData(null, "2:de:Text 3:und:Text 4:en:Text", 4)]
    [InlineData(null, "2:und:Text 3:es:Text", 3)]
    [InlineData(null, "5:en:Text 3:en:Text", 3)]
    [InlineData("pt-BR", "2:en:Text 3:pt:Text", 3)]
    public void PickSourceTrack_ranks_the_readable_tracks(string? source, string tracks, int expected)
    {
        // Each token is index:language:extraction. For example "5:en:Text 3:en:Text" ties on
        // everything but the index, so 3 wins.
        var list = tracks.Split(' ').Select(t => t.Split(':')).Select(p => new SubtitleStreamInfo
        {
            StreamIndex = int.Parse(p[0]), LanguageCode = p[1], Extraction = Enum.Parse<SubtitleExtraction>(p[2]),
        }).ToList();
        Assert.Equal(expected, MediaWorkflow.PickSourceTrack(list, source)?.StreamIndex);
        // An empty track list yields null for any source.
        Assert.Null(MediaWorkflow.PickSourceTrack([], source));
    }

    private static string[] SubtitleStreams(string video)
    {
        // -select_streams s keeps subtitle streams only, and csv=p=0 drops the section name,
        // giving lines like "subrip,eng".
        var start = new ProcessStartInfo("ffprobe", ["-v", "error", "-select_streams", "s", "-show_entries", "stream=codec_name:stream_tags=language", "-of", "csv=p=0", video])
        {
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Standard output is read to the end before waiting, so a full pipe cannot stall the child
        // process.
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        return lines;
    }
}
