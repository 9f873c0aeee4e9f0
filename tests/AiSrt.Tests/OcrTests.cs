/*
 * Tests reading bitmap subtitles: PGS tracks built here are muxed into movie.mkv with ffmpeg and
 * read through "aisrt --extract", either by Tesseract with optional proofreading or by a vision
 * model through a provider. Pgs writes the segments byte by byte, Show draws words in a small
 * pixel font, and MakeMovie places one word per cue three seconds apart, so expected timings
 * follow from each word's position. The parser tests feed PgsSubtitleParser hand-built streams
 * through a temporary file, and the image test checks SubtitleImageWriter by decoding its files
 * with ffmpeg. TessdataServer serves files over local HTTP, so language data and the Tesseract zip
 * are downloaded as in a real run.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;

namespace AiSrt.Tests;

/// <summary>OCR of PGS tracks: a .sup made here (nothing here writes PGS) muxed into an .mkv, read by `aisrt --extract`.</summary>
public class OcrTests(StubServer stub, OcrTests.TessdataServer tessdata) : IClassFixture<StubServer>, IClassFixture<OcrTests.TessdataServer>
{
    /// <summary>
    /// The stub proofreads the text, no provider leaves it as read, and HTTP 401 stops the
    /// proofreading but keeps the OCR text; every case still exits with 0.
    /// </summary>
    [Theory]
    [InlineData("stub", "[translated] HELLO", "Proofreading 2 OCR text(s) in English with OpenAI")]
    [InlineData("none", "HELLO", "No translation provider is set up (openai): the OCR text is not proofread")]
    [InlineData("401", "HELLO", "OCR proofreading stopped (OpenAI error (HTTP 401)")]
    public async Task Tesseract_reads_the_words_at_their_cue_timings_then_proofreads_them(string provider, string hello, string message)
    {
        using var dir = new TempDir();
        // The blank middle word gives a cue with no ink at 4-6 s, which yields no recognised text.
        MakeMovie(dir.Path, "eng", "HELLO", " ", "OH");
        // With "none" the environment sets no provider; "401" passes "/status/401" to stub.Env,
        // and the expected message shows the requests then failing with HTTP 401.
        var env = provider == "none" ? new Dictionary<string, string?>() : stub.Env("openai", provider == "401" ? "/status/401" : null);
        env["AISRT_Ocr__TessdataBaseUrl"] = tessdata.Url;
        // Fetched anew through Ocr:TessdataBaseUrl.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "tessdata", "eng.traineddata"));

        var run = await Cli.RunAsync(dir.Path, env, null, "movie.mkv", "--extract", "-ni");

        Assert.Equal(0, run.Exit);
        Assert.Contains("OCR language data ready: eng.traineddata", run.All);
        Assert.Contains(message, run.All);
        Assert.Contains("No text recognised in the subtitle shown at 00:00:04,000", run.All);
        // The blank cue is left out and the numbering closes up, so OH becomes cue 2 at 7-9 s; the
        // byte order mark and line endings are normalized before comparing.
        Assert.Equal($"1\n00:00:01,000 --> 00:00:03,000\n{hello}\n\n2\n00:00:07,000 --> 00:00:09,000\n{hello.Replace("HELLO", "OH")}",
            dir.Read("movie.en.srt").TrimStart('\uFEFF').ReplaceLineEndings("\n").TrimEnd());
    }

    [Fact]
    public async Task A_missing_tesseract_is_fetched_from_the_configured_zip_then_reads()
    {
        using var dir = new TempDir();
        MakeMovie(dir.Path, "eng", "HELLO");
        // The zip holds a shell script at Tesseract-OCR/tesseract that runs the system tesseract,
        // so the downloaded program can read the cue.
        using (var zip = ZipFile.Open(Path.Combine(dir.Path, "tesseract.zip"), ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry("Tesseract-OCR/tesseract");
            // Zip entries keep Unix permissions in the upper 16 bits of the external attributes;
            // octal 100755 marks a regular executable file, which the unpacked script must be to
            // run.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var script = new StreamWriter(entry.Open());
            script.Write("#!/bin/sh\nexec /usr/bin/tesseract \"$@\"\n");
        }
        // Only ffmpeg and ffprobe are on the PATH, so tesseract has to come from the download.
        var tools = Directory.CreateDirectory(Path.Combine(dir.Path, "tools")).FullName;
        // Links to the system ffmpeg and ffprobe keep the muxed file readable under the reduced
        // PATH.
        foreach (var tool in new[] { "ffmpeg", "ffprobe" }) File.CreateSymbolicLink(Path.Combine(tools, tool), "/usr/bin/" + tool);
        // A second server over the test folder makes tesseract.zip downloadable, while the fixture
        // server still serves the language data.
        using var downloads = new TessdataServer(dir.Path);
        var env = new Dictionary<string, string?>
        {
            ["PATH"] = tools,
            ["AISRT_Ocr__TessdataBaseUrl"] = tessdata.Url,
            ["AISRT_Ocr__DownloadUrlLinux"] = downloads.Url + "/tesseract.zip",
        };

        try
        {
            var run = await Cli.RunAsync(dir.Path, env, null, "movie.mkv", "--extract", "-ni");

            Assert.Contains("1 file(s) extracted", run.All);
            Assert.Contains("HELLO", dir.Read("movie.en.srt"));
        }
        finally
        {
            // The download is unpacked beside the test binaries; removing it keeps it from
            // outliving this test.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "tesseract"));
        }
    }

    [Fact]
    public async Task Vision_sends_the_cue_pngs_through_the_chosen_provider_and_model()
    {
        using var dir = new TempDir();
        MakeMovie(dir.Path, "eng", "HELLO");
        var env = stub.Env("openai");
        // Engine "vision" replaces Tesseract, and the vision provider and model are set apart from
        // the translation provider, so the run must name them and never proofread.
        env["AISRT_Ocr__Engine"] = "vision";
        env["AISRT_Ocr__Vision__Provider"] = "anthropic";
        env["AISRT_Ocr__Vision__Model"] = "vision-model";

        var run = await Cli.RunAsync(dir.Path, env, null, "movie.mkv", "--extract", "-ni");

        Assert.Equal(0, run.Exit);
        Assert.Contains("Using Anthropic with model vision-model", run.All);
        Assert.DoesNotContain("Proofreading", run.All);
        // "HELLO" is 29 font pixels wide at 4 screen pixels each, 7 high, framed by 10 on each side, not upscaled.
        Assert.Contains("00:00:01,000 --> 00:00:03,000\n[image 1: 136x48]", dir.Read("movie.en.srt").ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData(null, "which AiSrt cannot map to an OCR language, and \"Ocr:DefaultLanguage\" is not set")]
    [InlineData("xx", "\"Ocr:DefaultLanguage\" is set to 'xx', which is no better known")]
    [InlineData("en", "Stream 1 declares the language 'ga': reading it as 'eng', from \"Ocr:DefaultLanguage\"")]
    public async Task A_track_language_without_tesseract_data_needs_Ocr_DefaultLanguage(string? defaultLanguage, string message)
    {
        using var dir = new TempDir();
        // "gle" is stored as the track language; the messages show the program reporting it as
        // 'ga', and the output is named movie.ga.srt.
        MakeMovie(dir.Path, "gle", "HELLO");
        var env = new Dictionary<string, string?> { ["AISRT_Ocr__TessdataBaseUrl"] = tessdata.Url };
        if (defaultLanguage != null) env["AISRT_Ocr__DefaultLanguage"] = defaultLanguage;

        var run = await Cli.RunAsync(dir.Path, env, null, "movie.mkv", "--extract", "-ni");

        Assert.Contains(message, run.All);
        // Only with 'en', read as eng, does movie.ga.srt exist holding HELLO; for null and 'xx'
        // the track gives no such file.
        Assert.Equal(defaultLanguage == "en", dir.Exists("movie.ga.srt") && dir.Read("movie.ga.srt").Contains("HELLO"));
    }

    [Fact]
    public void Parser_opens_a_cue_at_its_composition_and_closes_it_at_the_next_one()
    {
        // Obj defines object 0 as a single row of the given palette indexes at the given time.
        byte[] Obj(long ms, params byte[] row) => Pgs.Ods(ms, 0, row.Length, 1, Pgs.Rle(row.Length, 1, row));
        // Palette 0 maps index 1 to luminance 200 at full opacity.
        var palette = Pgs.Pds(0, (1, 200, 255));
        // Payload byte 9, after the 13-byte segment header, is the composition's palette id; 7 is
        // never defined, since every Pds here defines palette 0.
        var unknownPalette = Pgs.Pcs(4500, 0x80, false, (0, 0, 0));
        unknownPalette[13 + 9] = 7;
        var sup = Concat(
            // An epoch opens a cue; a palette update with more ink replaces its graphic, one with less does not.
            Pgs.Pcs(1000, 0x80, false, (0, 0, 0)), palette, Obj(1000, 1, 0), Pgs.End(1000),
            Pgs.Pcs(1500, 0, true, (0, 0, 0)), Obj(1500, 1, 1), Pgs.End(1500),
            Pgs.Pcs(1800, 0, true, (0, 0, 0)), Obj(1800, 0, 1), Pgs.End(1800),
            Pgs.Pcs(2000, 0, false), Pgs.End(2000),
            // Shown and cleared at the same time: never displayed.
            Pgs.Pcs(3000, 0, false, (0, 0, 0)), Pgs.End(3000), Pgs.Pcs(3000, 0, false), Pgs.End(3000),
            // A new epoch forgets the objects of the last one, and a palette never defined draws nothing.
            Pgs.Pcs(4000, 0x80, false, (0, 0, 0)), palette, Pgs.End(4000),
            unknownPalette, palette, Obj(4500, 1), Pgs.End(4500),
            // The last cue is never cleared: it lasts 3 s.
            Pgs.Pcs(5000, 0, false, (0, 0, 0)), Pgs.End(5000));

        // The first cue opens at 1000 with one pixel, grows to two at 1500, stays two at 1800, and
        // the empty composition at 2000 closes it as 2x1 gray 200,200. The 3000 cue is dropped,
        // 4000 has no object of its own epoch, 4500 draws with palette 7, and 5000 shows the 1x1
        // object from 4500 until 8000.
        var cues = Parse(sup);

        Assert.Equal(new[] { (1000L, 2000L, 2, 1), (5000L, 8000L, 1, 1) }, cues.Select(c => (c.StartMs, c.EndMs, c.Width, c.Height)));
        Assert.Equal(new byte[] { 200, 200 }, cues[0].Gray);
    }

    [Fact]
    public void Parser_decodes_every_run_form_through_the_palette_onto_the_objects_union_box()
    {
        // Row 0: one pixel, a short blank run, a long ink run; row 1: a long blank run, a short ink run.
        var first = new byte[140];
        first[0] = 1;
        // Indexes 1-3 stay blank, a short blank run of 3; the 66 pixels of index 2 need the long
        // form, which starts at 64.
        Array.Fill(first, (byte)2, 4, 66);
        // Row 1 is a blank run of 68 at indexes 70-137, long form, then two pixels of index 1 in
        // the short ink form.
        first[138] = first[139] = 1;
        var sup = Concat(
            Pgs.Pcs(1000, 0x80, false, (0, 50, 10), (1, 53, 13)),
            Pgs.Pds(1000, (1, 255, 255), (2, 200, 128)),
            Pgs.Ods(1000, 0, 70, 2, Pgs.Rle(70, 2, first)), Pgs.Ods(1000, 1, 1, 1, Pgs.Rle(1, 1, [1])),
            Pgs.End(1000), Pgs.Pcs(2000, 0, false), Pgs.End(2000));

        var cue = Assert.Single(Parse(sup));

        // Two 70x2 and 1x1 objects at (50,10) and (53,13) make a 70x4 page; 200 at opacity 128 is 100.
        var expected = new byte[280];
        // The page's rows 0-1 hold object 0 unchanged apart from the palette, and the 1x1 object
        // lands at (3,3), index 3*70+3; all else is 0.
        expected[0] = 255;
        Array.Fill(expected, (byte)100, 4, 66);
        expected[138] = expected[139] = 255;
        expected[3 * 70 + 3] = 255;
        Assert.Equal((70, 4), (cue.Width, cue.Height));
        Assert.Equal(expected, cue.Gray);
    }

    [Theory]
    [InlineData("58470000000000000000800000", "the 'PG' segment magic is missing at offset 0")]
    [InlineData("5047000000", "ends in the middle of a PGS segment (offset 0)")]
    [InlineData("5047000000000000000016000B00", "ends in the middle of a PGS segment (offset 0)")]
    [InlineData("504700000000000000001600020000", "malformed PGS presentation composition segment at offset 0")]
    public void Parser_rejects_a_damaged_stream(string hex, string message)
    {
        // Each damaged stream throws InvalidOperationException whose message names the fault and
        // its offset, instead of yielding partial cues.
        var error = Assert.Throws<InvalidOperationException>(() => Parse(Convert.FromHexString(hex)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Image_writer_writes_the_cue_inverted_enlarged_and_framed_as_pgm_and_png()
    {
        using var dir = new TempDir();
        // Gray 255 is ink and 0 is empty page; the writer inverts them, so the files show dark ink
        // on white.
        var cue = new BitmapSubtitleCue { StartMs = 0, EndMs = 1, Width = 2, Height = 1, Gray = [255, 0] };
        SubtitleImageWriter.WritePgm(cue, Path.Combine(dir.Path, "cue.pgm"), 2, default);
        SubtitleImageWriter.WritePng(cue, Path.Combine(dir.Path, "cue.png"), 2, default);

        // 2x1 doubled is 4x2, plus a 10-pixel white margin: 24x22. Bilinear between ink and page.
        var expected = Enumerable.Repeat((byte)255, 24 * 22).ToArray();
        // Only rows 10 and 11, the doubled cue, differ from white: columns 10-13 go from the black
        // ink pixel to white through two bilinear steps.
        foreach (var y in new[] { 10, 11 })
            new byte[] { 0, 64, 191, 255 }.CopyTo(expected, y * 24 + 10);
        Assert.StartsWith("P5\n24 22\n255\n", File.ReadAllText(Path.Combine(dir.Path, "cue.pgm")));
        foreach (var file in new[] { "cue.pgm", "cue.png" })
        {
            // ffmpeg decodes each file to raw 8-bit gray; crccheck+explode makes it fail on a bad
            // PNG checksum instead of decoding past it.
            Media.Ffmpeg(dir.Path, "-err_detect", "crccheck+explode", "-i", file, "-f", "rawvideo", "-pix_fmt", "gray", file + ".raw");
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir.Path, file + ".raw")));
        }
    }

    private static List<BitmapSubtitleCue> Parse(byte[] sup)
    {
        // PgsSubtitleParser reads from a path, so the bytes go to a temporary file first.
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, sup);
            // ToList reads every cue inside the try, before the finally deletes the file.
            return PgsSubtitleParser.Parse(path, NullLogger.Instance).ToList();
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>movie.mkv: a black video and a PGS track in that language, one word per cue: 1-3 s, 4-6 s, ...</summary>
    private static void MakeMovie(string dir, string language, params string[] words)
    {
        // Word i is shown at 1000+3000i ms and cleared by an empty composition at 3000+3000i ms:
        // 1-3 s, 4-6 s, 7-9 s for three words.
        var sup = words.SelectMany((word, i) => Concat(Pgs.Show(1000 + i * 3000, word, 4), Pgs.Pcs(3000 + i * 3000, 0, false), Pgs.End(3000 + i * 3000)));
        File.WriteAllBytes(Path.Combine(dir, "track.sup"), sup.ToArray());
        // -copyts keeps the cue times: ffmpeg would otherwise start the track at zero.
        Media.Ffmpeg(dir, "-copyts", "-f", "lavfi", "-i", $"color=c=black:s=64x64:r=1:d={words.Length * 3 + 1}", "-i", "track.sup",
            "-map", "0", "-map", "1", "-c:v", "mpeg4", "-c:s", "copy", "-metadata:s:s:0", "language=" + language, "movie.mkv");
    }

    /// <summary>PGS segments as PgsSubtitleParser reads them, and words drawn in a 5x7 pixel font.</summary>
    private static class Pgs
    {
        private static readonly Dictionary<char, string> Font = new()
        {
            ['H'] = "10001100011000111111100011000110001",
            ['E'] = "11111100001000011110100001000011111",
            ['L'] = "10000100001000010000100001000011111",
            ['O'] = "01110100011000110001100011000101110",
            [' '] = new string('0', 35),
        };

        /// <summary>An epoch start showing the word in palette colour 1, each font pixel scale x scale.</summary>
        public static byte[] Show(long ms, string word, int scale)
        {
            // Each glyph is 5 columns plus a 1-column gap, with no gap after the last: HELLO at
            // scale 4 is (5*6-1)*4 = 116 by 28 pixels.
            int width = (word.Length * 6 - 1) * scale, height = 7 * scale;
            var pixels = new byte[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if (x / scale % 6 < 5 && Font[word[x / scale / 6]][y / scale * 5 + x / scale % 6] == '1')
                        pixels[y * width + x] = 1;
            // The window definition segment (type 0x17) declares one window, its other fields left
            // zero.
            var window = new byte[10];
            window[0] = 1;
            // An epoch start places object 0 at (100,800) on the 1920x1080 page, with palette
            // index 1 at luminance 235, fully opaque.
            return Concat(Pcs(ms, 0x80, false, (0, 100, 800)), Segment(ms, 0x17, window), Pds(ms, (1, 235, 255)),
                Ods(ms, 0, width, height, Rle(width, height, pixels)), End(ms));
        }

        public static byte[] Pcs(long ms, byte state, bool paletteUpdate, params (ushort Id, int X, int Y)[] objects)
        {
            var payload = new byte[11 + 8 * objects.Length];
            // Page size 1920x1080, frame rate byte 0x10, composition state at byte 7 (0x80 starts
            // an epoch, 0 is normal), palette-update flag at 8, palette id at 9 left 0, object
            // count at 10.
            BinaryPrimitives.WriteUInt16BigEndian(payload, 1920);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), 1080);
            payload[4] = 0x10;
            payload[7] = state;
            payload[8] = (byte)(paletteUpdate ? 0x80 : 0);
            payload[10] = (byte)objects.Length;
            for (var i = 0; i < objects.Length; i++)
            {
                // Each 8-byte entry is the object id, a window id and a cropping flag left 0, then
                // x and y.
                BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(11 + 8 * i), objects[i].Id);
                BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(15 + 8 * i), (ushort)objects[i].X);
                BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(17 + 8 * i), (ushort)objects[i].Y);
            }

            return Segment(ms, 0x16, payload);
        }

        public static byte[] Pds(long ms, params (byte Index, byte Luminance, byte Opacity)[] entries) =>
            Segment(ms, 0x14, [0, 0, .. entries.SelectMany(e => new byte[] { e.Index, e.Luminance, 128, 128, e.Opacity })]);

        public static byte[] Ods(long ms, ushort id, int width, int height, byte[] rle)
        {
            var payload = new byte[11 + rle.Length];
            BinaryPrimitives.WriteUInt16BigEndian(payload, id);
            // 0xC0 marks this segment as both first and last of the object, so the whole bitmap is
            // here; the 24-bit length counts the 4 bytes of width and height plus the RLE.
            payload[3] = 0xC0;
            payload[4] = (byte)((rle.Length + 4) >> 16);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(5), (ushort)(rle.Length + 4));
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(7), (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(9), (ushort)height);
            rle.CopyTo(payload, 11);
            return Segment(ms, 0x15, payload);
        }

        /// <summary>
        /// The end segment, with an empty payload, closes each display set.
        /// </summary>
        public static byte[] End(long ms) => Segment(ms, 0x80, []);

        public static byte[] Rle(int width, int height, byte[] pixels)
        {
            // A lone non-zero pixel is its own byte; other runs start with 0, then 0x40 marks a
            // 14-bit length and 0x80 a colour byte after it, without which the run is colour 0.
            // Each row ends with 0,0; 66 pixels of colour 2 become 0, 0xC0, 66, 2.
            var rle = new List<byte>();
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width;)
                {
                    byte color = pixels[y * width + x];
                    var run = 1;
                    while (x + run < width && pixels[y * width + x + run] == color) run++;
                    // Colour 0 is never written alone because a 0 byte starts an escape; a single
                    // blank pixel becomes 0,1.
                    if (color != 0 && run == 1) rle.Add(color);
                    else if (run < 64) rle.AddRange(color == 0 ? [0, (byte)run] : [0, (byte)(0x80 | run), color]);
                    else rle.AddRange(color == 0 ? [0, (byte)(0x40 | run >> 8), (byte)run] : [0, (byte)(0xC0 | run >> 8), (byte)run, color]);
                    x += run;
                }

                rle.AddRange([0, 0]);
            }

            return rle.ToArray();
        }

        private static byte[] Segment(long ms, byte type, byte[] payload)
        {
            // The 13-byte header: "PG", the presentation time in 90 kHz ticks (ms*90), a decoding
            // time left zero, the segment type and the payload length.
            var segment = new byte[13 + payload.Length];
            segment[0] = (byte)'P';
            segment[1] = (byte)'G';
            BinaryPrimitives.WriteUInt32BigEndian(segment.AsSpan(2), (uint)(ms * 90));
            segment[10] = type;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(11), (ushort)payload.Length);
            payload.CopyTo(segment, 13);
            return segment;
        }
    }

    /// <summary>python3's http.server over Debian's tessdata, where Ocr:TessdataBaseUrl points, or over another folder.</summary>
    public sealed class TessdataServer : IDisposable
    {
        private readonly Process _process;

        public string Url { get; }

        public TessdataServer() : this("/usr/share/tesseract-ocr/5/tessdata")
        {
        }

        internal TessdataServer(string directory)
        {
            // Port 0 lets the system pick a free port, and -u keeps Python's output unbuffered so
            // the first line arrives at once.
            var start = new ProcessStartInfo("python3", ["-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", directory])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(start)!;
            // Standard error is read and discarded so the server's request log cannot fill the
            // pipe and stall it.
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            // The constructor waits for the first output line, which names the chosen port after "
            // port ".
            var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("tessdata server did not start");
            Url = "http://127.0.0.1:" + line.Split(" port ")[1].Split(' ')[0];
        }

        public void Dispose()
        {
            // Ends the Python server and any process it started.
            _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }
}
