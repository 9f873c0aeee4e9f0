using System.Diagnostics;

namespace AiSrt.Tests;

/// <summary>
/// Transcription with whisper-cli (the stand-in of stubs/), its model rules and Program's option checks.
/// </summary>
public class TranscribeTests(StubServer server, TranscribeTests.ModelServer models)
    : IClassFixture<StubServer>, IClassFixture<TranscribeTests.ModelServer>
{
    /// <summary>
    /// Serves stand-in whisper model files over HTTP (python3 -m http.server), as Whisper:ModelBaseUrl.
    /// </summary>
    public sealed class ModelServer : IDisposable
    {
        private readonly Process _process;
        private readonly TempDir _models = new();

        public string Url { get; }

        public ModelServer()
        {
            foreach (var file in new[] { "ggml-base.bin", "ggml-base.en.bin", "ggml-small.bin" })
                _models.File(file, "stand-in model " + file);
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", _models.Path })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            // "Serving HTTP on 127.0.0.1 port 45385 (http://127.0.0.1:45385/) ..."
            var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("model server did not start");
            Url = "http://127.0.0.1:" + line.Split(' ')[5];
        }

        public void Dispose()
        {
            _process.Kill(entireProcessTree: true);
            _process.Dispose();
            _models.Dispose();
        }
    }

    /// <summary>A tiny video whose audio is a tone, a second of silence and a tone again (or no audio / only silence).</summary>
    private static void MakeVideo(TempDir dir, string name, string audio = "tones")
    {
        string[] video = ["-f", "lavfi", "-i", "color=c=black:s=32x32:r=5:d=3"];
        string[] sound = audio switch
        {
            "tones" => ["-f", "lavfi", "-i", "aevalsrc='if(lt(mod(t,2),1),0.5*sin(2*PI*440*t),0)':s=16000:d=3"],
            "silence" => ["-f", "lavfi", "-i", "anullsrc=r=16000:cl=mono:d=3"],
            _ => [],
        };
        Media.Ffmpeg(dir.Path, [.. video, .. sound, "-c:v", "libx264", "-c:a", "flac", name]);
    }

    private Dictionary<string, string?> Env(params (string Name, string? Value)[] extra)
    {
        var env = server.Env("openai");
        env["AISRT_Whisper__ModelBaseUrl"] = models.Url;
        foreach (var (name, value) in extra) env[name] = value;
        return env;
    }

    private static int Cues(string srt) => srt.Split("-->").Length - 1;

    [Fact]
    public async Task Transcribe_names_the_transcript_after_the_audio_language_and_translates_it()
    {
        using var dir = new TempDir();
        MakeVideo(dir, "movie.mkv");

        var run = await Cli.RunAsync(dir.Path, Env(), "", "movie.mkv", "--transcribe", "--model", "base",
            "--audio-language", "fr", "--translate-to", "es");

        Assert.Equal(0, run.Exit);
        Assert.Contains("-l fr -sns", run.Out);
        var transcript = dir.Read("movie.fr.srt");
        Assert.Equal(2, Cues(transcript));
        Assert.Contains("[speech 2]", transcript);
        Assert.Contains("00:00:02,", transcript);
        Assert.Equal(2, Cues(dir.Read("movie.es.srt")));
        Assert.Equal(["movie.es.srt", "movie.fr.srt", "movie.mkv"],
            Directory.GetFiles(dir.Path).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_video_without_subtitle_tracks_is_transcribed_in_the_detected_language_then_translated()
    {
        using var dir = new TempDir();
        MakeVideo(dir, "movie.mkv");

        var run = await Cli.RunAsync(dir.Path, Env(("WHISPER_STUB_LANGUAGE", "de")), "", "movie.mkv", "-t", "es");

        Assert.Equal(0, run.Exit);
        Assert.Contains("-l auto", run.Out);
        Assert.Equal(2, Cues(dir.Read("movie.de.srt")));
        Assert.Contains("from German to Spanish", run.Out);
        Assert.Equal(2, Cues(dir.Read("movie.es.srt")));
    }

    [Fact]
    public async Task An_English_only_model_transcribes_undetermined_audio_as_English_and_refuses_another_source()
    {
        using var dir = new TempDir();
        MakeVideo(dir, "movie.mkv");

        var auto = await Cli.RunAsync(dir.Path, Env(("WHISPER_STUB_LANGUAGE", "de")), "", "movie.mkv", "--transcribe", "--model", "base.en");
        Assert.Equal(0, auto.Exit);
        Assert.Contains("-l en -sns", auto.Out);
        Assert.True(dir.Exists("movie.en.srt"));

        // Program cannot see this one: the language comes from --source, on the automatic route.
        var french = await Cli.RunAsync(dir.Path, Env(), "", "movie.mkv", "-t", "es", "-s", "fr", "--model", "base.en");
        Assert.Equal(1, french.Exit);
        Assert.Contains("Cannot transcribe 'fr' audio: the model ggml-base.en.bin is English-only", french.All);
        Assert.False(dir.Exists("movie.fr.srt"));
    }

    [Fact]
    public async Task A_missing_model_is_downloaded_from_the_model_address_and_without_one_is_an_error()
    {
        using var dir = new TempDir();
        MakeVideo(dir, "movie.mkv");
        string small = Path.Combine(AppContext.BaseDirectory, "ggml-small.bin");
        string medium = Path.Combine(AppContext.BaseDirectory, "ggml-medium.bin");
        File.Delete(small);
        File.Delete(medium);
        try
        {
            var download = await Cli.RunAsync(dir.Path, Env(), "", "movie.mkv", "--transcribe", "--model", "small", "--audio-language", "it");
            Assert.Equal(0, download.Exit);
            Assert.Contains("Model small is not present and will be downloaded.", download.Out);
            Assert.Equal("stand-in model ggml-small.bin", File.ReadAllText(small));
            Assert.True(dir.Exists("movie.it.srt"));

            var noAddress = await Cli.RunAsync(dir.Path, Env(("AISRT_Whisper__ModelBaseUrl", "")), "",
                "movie.mkv", "--transcribe", "--model", "medium", "--audio-language", "it");
            Assert.Equal(1, noAddress.Exit);
            Assert.Contains("no model download URL configured", noAddress.All);
            Assert.False(File.Exists(medium));
        }
        finally
        {
            File.Delete(small);
        }
    }

    [Theory]
    [InlineData("none", "No audio track found in the video file.")]
    [InlineData("silence", "No speech was detected in the audio")]
    public async Task A_video_without_sound_to_transcribe_fails_and_leaves_nothing_behind(string audio, string error)
    {
        using var dir = new TempDir();
        MakeVideo(dir, "movie.mkv", audio);

        var run = await Cli.RunAsync(dir.Path, Env(), "", "movie.mkv", "--transcribe", "--model", "base");

        Assert.Equal(1, run.Exit);
        Assert.Contains(error, run.All);
        Assert.Equal(["movie.mkv"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Without_whisper_cli_or_a_download_address_the_install_hint_is_given()
    {
        using var dir = new TempDir();
        dir.File("movie.mkv", "");

        // A PATH without stubs/ (nor anything else): the check comes before ffmpeg is looked for.
        var run = await Cli.RunAsync(dir.Path, Env(("PATH", dir.Path)), "", "movie.mkv", "--transcribe");

        Assert.Equal(1, run.Exit);
        Assert.Contains("Transcription is not available on this platform out of the box.", run.Err);
        Assert.Contains(WhisperService.InstallHint, run.Err);
    }

    [Theory]
    [InlineData("Error: the model 'base.en' is English-only and cannot transcribe 'fr' audio", "movie.mkv", "--transcribe", "--model", "base.en", "--audio-language", "fr")]
    [InlineData("Error: the model 'base.en' is English-only and cannot transcribe 'fr' audio", "movie.mkv", "--model", "base.en", "--audio-language", "fr")]
    [InlineData("Error: --transcribe already produces 'fr' subtitles, so --translate-to fr has nothing to do.", "movie.mkv", "--transcribe", "--audio-language", "FR-ca", "--translate-to", "fr")]
    [InlineData("Error: unknown --model value 'tiny'", "movie.mkv", "--transcribe", "--model", "tiny")]
    [InlineData("Error: unsupported --audio-language 'xx'", "movie.mkv", "--transcribe", "--audio-language", "xx")]
    [InlineData("Error: --model only applies to a transcription", "sub.srt", "--model", "base")]
    [InlineData("Error: --audio-language only applies to a transcription. --streams was also given and takes precedence.", "movie.mkv", "--streams", "--transcribe", "--audio-language", "fr")]
    [InlineData("Error: --translate-to only applies to --extract and --transcribe.", "movie.mkv", "--translate-to", "es")]
    [InlineData("Error: --target does not apply to --transcribe. To translate what it produces, use --translate-to", "movie.mkv", "--transcribe", "-t", "es")]
    [InlineData("Error: --source does not apply to --transcribe. The language of the transcript comes from --audio-language.", "movie.mkv", "--transcribe", "-s", "en")]
    public async Task Program_refuses_transcription_options_that_cannot_apply(string error, params string[] args)
    {
        using var dir = new TempDir();
        dir.File("movie.mkv", "");
        dir.File("sub.srt", "1\n00:00:01,000 --> 00:00:02,000\nHi\n");

        var run = await Cli.RunAsync(dir.Path, Env(), "", args);

        Assert.Equal(1, run.Exit);
        Assert.Contains(error, run.Err);
        Assert.Equal(2, Directory.GetFiles(dir.Path).Length);
    }
}
