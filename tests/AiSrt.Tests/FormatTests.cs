/*
 * Checks how subtitle formats other than .srt go through a translation run: .ass and .ssa files
 * are rewritten in their own format with only the dialogue text changed, --to-srt writes plain
 * .srt instead, and .vtt, .sub, .sbv and .smi go through ffmpeg to an .srt first. Every run uses
 * the shared StubServer as the openai provider, and the expectations show it adding "[French] "
 * before each translated cue. The last test loads and saves an AssDocument directly to follow
 * override tags and line breaks through a round trip.
 */
using System.Text;

namespace AiSrt.Tests;

/// <summary>
/// The subtitle formats other than .srt: .ass/.ssa kept styled, --to-srt, and the text formats
/// ffmpeg converts to .srt before the translation.
/// </summary>
public class FormatTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// The styles header is the placeholder [STYLES], which each test replaces with the header of
    /// the format it writes. The events cover a plain line, one with leading position and fade
    /// tags, one with inline italics and a \N break, and a Comment line that is left untranslated.
    /// </summary>
    private const string Ass = """
        [Script Info]
        ScriptType: v4.00+

        [STYLES]
        Format: Name, Fontname, Fontsize, PrimaryColour, Bold, Alignment
        Style: Default,Arial,60,&H00FFFFFF,0,2
        Style: Sign,Arial,40,&H0000FFFF,1,8

        [Events]
        Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text
        Dialogue: 0,0:00:01.00,0:00:04.00,Default,,0,0,0,,Hello, how are you today?
        Dialogue: 0,0:00:05.00,0:00:08.00,Sign,,0,0,0,,{\pos(960,100)\fad(200,200)}The station is closed.
        Dialogue: 0,0:00:09.00,0:00:12.00,Default,,0,0,0,,I said {\i1}never{\i0} again.\NDo you hear me?
        Comment: 0,0:00:12.00,0:00:13.00,Default,,0,0,0,,not translated

        """;

    /// <summary>
    /// The &lt;i&gt; tags and the two-line second cue let the .txt test check that srt markup comes
    /// through the translation unchanged.
    /// </summary>
    private const string Srt = "1\n00:00:01,000 --> 00:00:04,000\nHello, how are you today?\n\n" +
        "2\n00:00:05,000 --> 00:00:08,000\nThe station is <i>closed</i>.\nGo home.\n";

    /// <summary>
    /// All runs point the openai provider at the stub and give no typed input.
    /// </summary>
    private Task<CliResult> RunAsync(TempDir dir, params string[] args) => Cli.RunAsync(dir.Path, server.Env("openai"), null, args);

    [Theory]
    [InlineData("styled.ass", "[V4+ Styles]")]
    [InlineData("styled.ssa", "[V4 Styles]")]
    public async Task Styled_file_is_translated_in_place_keeping_styles_timing_and_leading_tags(string name, string stylesHeader)
    {
        using var dir = new TempDir();
        // The same events are tested under the V4+ and V4 styles headers, so both .ass and .ssa
        // files must be read by their section names.
        var source = Ass.Replace("[STYLES]", stylesHeader);
        dir.File(name, source);

        var run = await RunAsync(dir, name, "-t", "fr");

        Assert.Equal(0, run.Exit);
        // Only the dialogue text changes: the prefix goes after any leading override block, inline
        // tags stay where they were, and the \N break comes back as a space. Everything else, the
        // Comment line included, must match exactly once line endings are normalized.
        var expected = source
            .Replace(",,Hello,", ",,[French] Hello,")
            .Replace("}The station", "}[French] The station")
            .Replace(@",,I said {\i1}never{\i0} again.\NDo", @",,[French] I said {\i1}never{\i0} again. Do");
        // The output keeps the input's extension with the target code before it: styled.ass gives
        // styled.fr.ass.
        var output = Path.GetFileNameWithoutExtension(name) + ".fr" + Path.GetExtension(name);
        Assert.Equal(expected, dir.Read(output).Replace("\r\n", "\n"));
        Assert.False(dir.Exists("styled.fr.srt"));
    }

    [Fact]
    public async Task To_srt_turns_a_styled_file_into_a_plain_srt()
    {
        using var dir = new TempDir();
        dir.File("styled.ass", Ass.Replace("[STYLES]", "[V4+ Styles]"));

        // --to-srt replaces the styled output, so only styled.fr.srt may be written.
        var run = await RunAsync(dir, "styled.ass", "-t", "fr", "--to-srt");

        Assert.Equal(0, run.Exit);
        Assert.False(dir.Exists("styled.fr.ass"));
        var srt = dir.Read("styled.fr.srt").Replace("\r\n", "\n");
        // The timing is rewritten from the ASS centisecond form to srt milliseconds, and override
        // tags such as \pos are removed from the text.
        Assert.Contains("00:00:05,000 --> 00:00:08,000\n[French] The station is closed.", srt);
        Assert.DoesNotContain("pos(", srt);
    }

    /// <summary>Each convertible format InputFileClassifier names that Debian's ffmpeg reads.</summary>
    [Theory]
    [InlineData("vtt", "WEBVTT\n\n00:01.000 --> 00:04.000\nHello, how are you today?\n\n00:05.000 --> 00:08.000\nThe station is closed.\n")]
    [InlineData("sub", "{25}{100}Hello, how are you today?\n{125}{200}The station is closed.|Go home.\n{225}{300}Goodbye.\n")]
    [InlineData("sbv", "0:00:01.000,0:00:04.000\nHello, how are you today?\n\n0:00:05.000,0:00:08.000\nThe station is closed.\n")]
    [InlineData("smi", "<SAMI><BODY>\n<SYNC Start=1000><P Class=ENCC>Hello, how are you today?\n<SYNC Start=4000><P Class=ENCC>&nbsp;\n</BODY></SAMI>\n")]
    public async Task Convertible_format_is_converted_by_ffmpeg_then_translated(string extension, string content)
    {
        using var dir = new TempDir();
        dir.File("movie." + extension, content);

        var run = await RunAsync(dir, "movie." + extension, "-t", "fr");

        Assert.Equal(0, run.Exit);
        // The intermediate .srt is named after the input; the " --> " and first-cue checks show
        // that timing and text came through the conversion.
        Assert.Contains("Converted to movie.srt", run.All);
        var srt = dir.Read("movie.fr.srt");
        Assert.Contains(" --> ", srt);
        Assert.Contains("[French] Hello, how are you today?", srt);
    }

    [Fact]
    public async Task Converted_file_beside_an_existing_srt_still_gives_the_inputs_translation_name()
    {
        using var dir = new TempDir();
        dir.File("movie.vtt", "WEBVTT\n\n00:01.000 --> 00:04.000\nHello, how are you today?\n");
        // An .srt with different text is already in the folder, so the conversion must not reuse
        // or overwrite it.
        dir.File("movie.srt", "1\n00:00:01,000 --> 00:00:04,000\nAn older file\n");

        var run = await RunAsync(dir, "movie.vtt", "-t", "fr");

        Assert.Equal(0, run.Exit);
        // The conversion writes movie.converted.srt instead, yet the translation is named after
        // movie.vtt, not after the intermediate file.
        Assert.Contains("movie.converted.srt", run.All);
        Assert.Contains("[French] Hello, how are you today?", dir.Read("movie.fr.srt"));
        Assert.False(dir.Exists("movie.converted.fr.srt"));
    }

    [Fact]
    public async Task Srt_text_under_another_extension_is_read_directly_not_through_ffmpeg()
    {
        using var dir = new TempDir();
        // Text that already parses as srt is used as it is, so no conversion copy appears and
        // ffmpeg is never mentioned.
        dir.File("notes.txt", Srt);

        var run = await RunAsync(dir, "notes.txt", "-t", "fr");

        Assert.Equal(0, run.Exit);
        Assert.DoesNotContain("ffmpeg", run.All);
        Assert.False(dir.Exists("notes.srt"));
        Assert.Contains("[French] The station is <i>closed</i>.", dir.Read("notes.fr.srt"));
    }

    /// <summary>
    /// A file ffmpeg can't read, one it reads to nothing, and an .ass with no Format line: the
    /// program's own error and exit code 1, no translation written.
    /// </summary>
    [Theory]
    [InlineData("movie.ttml", "<?xml version=\"1.0\"?>\n<tt xmlns=\"http://www.w3.org/ns/ttml\"><body><div><p begin=\"00:00:01.000\" end=\"00:00:04.000\">Hello</p></div></body></tt>\n",
        "ffmpeg could not convert movie.ttml to .srt (exit code")]
    [InlineData("movie.vtt", "WEBVTT\n\n", "The conversion of movie.vtt produced an empty .srt file.")]
    [InlineData("movie.ass", "[Script Info]\nTitle: x\n", "movie.ass has no [Events] section with a Format line")]
    public async Task Unreadable_subtitle_ends_in_the_programs_error(string name, string content, string error)
    {
        using var dir = new TempDir();
        dir.File(name, content);

        var run = await RunAsync(dir, name, "-t", "fr");

        Assert.Equal(1, run.Exit);
        // The message is the program's own, not an unhandled exception, and no translation with
        // any extension is left behind.
        Assert.Contains(error, run.All);
        Assert.DoesNotContain("Unhandled exception", run.All);
        Assert.Empty(Directory.GetFiles(dir.Path, "movie.fr.*"));
    }

    [Fact]
    public async Task AssDocument_round_trips_style_toggles_and_line_breaks()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "a.ass");
        // The line holds a leading \an8 block, bold and underline toggles, a \N break and a colour
        // tag that has no counterpart in block text.
        var dialogue = @"Dialogue: 0,0:00:01.00,0:00:03.00,Default,,0,0,0,,{\an8}Say {\b1}hello{\b0}, friend\Nto {\c&H00FF00&}{\u1}him{\u0}";
        // Written with a UTF-8 byte order mark, which the save must keep.
        File.WriteAllText(path, "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n" + dialogue + "\n", new UTF8Encoding(true));

        var document = AssDocument.Load(path);
        var block = Assert.Single(document.ToBlocks());
        Assert.Equal("0:00:01.00 --> 0:00:03.00", block.Time);
        Assert.Equal(["Say <b>hello</b>, friend", "to <u>him</u>"], block.TextLines);
        // The colour tag cannot be shown in the block, so the document counts one line whose tags
        // were dropped.
        Assert.Equal(1, document.DroppedTagLines);

        // Each block gets one translated string whose newline stands for \N; the trailing newline
        // adds no empty line.
        await document.SaveTranslatedAsync(path, ["Dis <b>bonjour</b>, ami\nà <u>lui</u> {x}\n"], CancellationToken.None);

        var bytes = File.ReadAllBytes(path);
        // The byte order mark is kept, and the saved lines are separated by CRLF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n");
        // The dialogue is the third line, after [Events] and Format. Tags return in ASS form
        // behind the kept \an8 block, the colour tag stays dropped, and the braces of "{x}" become
        // parentheses so they are not read as an override block.
        Assert.Equal(@"Dialogue: 0,0:00:01.00,0:00:03.00,Default,,0,0,0,,{\an8}Dis {\b1}bonjour{\b0}, ami\Nà {\u1}lui{\u0} (x)", lines[2]);
        // Loading the saved file again gives back the translated lines with the same <b> and <u>
        // tags.
        Assert.Equal(["Dis <b>bonjour</b>, ami", "à <u>lui</u> (x)"], AssDocument.Load(path).ToBlocks()[0].TextLines);
    }
}
