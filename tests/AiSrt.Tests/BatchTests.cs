/*
 * End-to-end and unit tests of batch runs. Most tests start the built program in a fresh temporary
 * folder against the shared StubServer fixture and check its exit code, its summary lines and the
 * files it writes. Two tests call InputExpander directly, and one checks how RunReport turns
 * outcomes into an exit code. The nested Watcher keeps a run going in the background, collects its
 * output, polls it for expected text and then stops it with SIGINT, so watch mode and interrupts
 * can be tested.
 */
using System.Diagnostics;
using System.Text;
using AiSrt.Workflows;

namespace AiSrt.Tests;

public class BatchTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Two well-formed cues. Every real subtitle in these tests uses this text, while fake.srt
    /// holds text with no index or time line.
    /// </summary>
    private const string Srt = "1\n00:00:01,000 --> 00:00:02,000\nHello there.\n\n2\n00:00:03,000 --> 00:00:04,000\nHow are you?\n";

    [Fact]
    public async Task Folder_run_translates_what_it_finds_skips_the_rest_and_sums_up()
    {
        using var dir = new TempDir();
        // Only a.en.srt, c.fr.srt and sub/deep.en.srt are meant to be translated. The .bak, .AISRT
        // and .converted names must not show up in the output at all.
        foreach (var name in new[] { "a.en.srt", "c.fr.srt", "sub/deep.en.srt", "a.en.bak.srt", "x.AISRT.srt", "y.converted.srt" })
            dir.File(name, Srt);
        dir.File("fake.srt", "plain text, no cue");
        dir.File("notes.txt", "hi");

        var run = await Cli.RunAsync(dir.Path, server.Env("openai"), null, ".", "-r", "-t", "fr,de");

        Assert.Equal(0, run.Exit);
        Assert.Contains("=== Summary ===", run.Out);
        Assert.Contains("[skipped] c.fr.srt: translate to fr (already in fr)", run.Out);
        Assert.Contains("[ok     ] c.fr.srt: translate to de -> c.de.srt", run.Out);
        Assert.Contains("[skipped] fake.srt: translate (not a text subtitle)", run.Out);
        // With targets fr,de: a.en.srt gives 2, sub/deep.en.srt gives 2 and c.fr.srt gives 1 (de
        // only), so 5 done. c.fr.srt to fr and fake.srt make the 2 skipped.
        Assert.Contains("5 done, 2 skipped, 0 failed", run.Out);
        Assert.Contains("[French] Hello there.", dir.Read("a.fr.srt"));
        Assert.True(dir.Exists("sub/deep.de.srt"));
        Assert.DoesNotContain("bak.srt:", run.Out);
        Assert.DoesNotContain("AISRT", run.Out);
        Assert.DoesNotContain("converted", run.Out);

        // The same folder again: every output is there, nothing is translated twice.
        var again = await Cli.RunAsync(dir.Path, server.Env("openai"), null, ".", "-r", "-t", "fr,de");
        Assert.Equal(0, again.Exit);
        Assert.Contains("[skipped] a.en.srt: translate to fr (already translated)", again.Out);
        Assert.Contains(" 0 done,", again.Out);
    }

    /// <summary>
    /// Each row's args are split on spaces, so no argument may contain one. A non-empty prefix is
    /// passed to the stub server's environment, and with /status/401 the b.srt run is expected to
    /// fail as a provider error.
    /// </summary>
    [Theory]
    [InlineData("fake.srt -t fr", "", "fake.srt is not a subtitle file AiSrt can read.")]
    [InlineData("nothere.srt a.en.srt -t fr", "", "file not found:")]
    [InlineData("*.vtt -t fr", "", "file not found:")]
    [InlineData("a.en.srt b.srt -t fr", "/status/401", "[FAILED ] b.srt: translate to fr (provider error)")]
    [InlineData("a.en.srt --watch -t fr", "", "--watch needs a folder to watch.")]
    [InlineData(". --watch --streams", "", "--watch cannot be combined with --streams")]
    public async Task A_failed_or_refused_run_exits_1(string args, string prefix, string expected)
    {
        using var dir = new TempDir();
        dir.File("a.en.srt", Srt);
        dir.File("b.srt", Srt);
        dir.File("fake.srt", "plain text, no cue");

        var run = await Cli.RunAsync(dir.Path, server.Env("openai", prefix), null, args.Split(' '));

        Assert.Equal(1, run.Exit);
        Assert.Contains(expected, run.All);
    }

    [Fact]
    public async Task Watch_takes_a_file_copied_in_later_once_and_stops_on_sigint_with_its_report()
    {
        using var dir = new TempDir();
        // A short watch interval lets the test see several scans in a few seconds.
        using var watch = new Watcher(dir.Path, server.Env("openai"), ".", "--watch", "--watch-interval", "5", "-t", "fr");

        await watch.WaitForAsync("Watching ");
        dir.File("a.en.srt", Srt);
        await watch.WaitForAsync("Output: " + Path.Combine(dir.Path, "a.fr.srt"));
        // Two scans later the output itself turns up (and is skipped); the source is not taken again.
        await watch.WaitForAsync("--- New file: " + Path.Combine(dir.Path, "a.fr.srt"));
        // Leaves time for further scans, so the single-line assertion below would catch a.en.srt
        // being taken a second time.
        await Task.Delay(1000);

        var (exit, output) = await watch.InterruptAsync();

        Assert.Equal(0, exit);
        Assert.Single(output.Split('\n'), l => l.Contains("--- New file: ") && l.Contains("a.en.srt"));
        Assert.Contains("Watch stopped.", output);
        Assert.Contains("[ok     ] a.en.srt: translate to fr -> a.fr.srt", output);
        Assert.Contains("[skipped] a.fr.srt: translate to fr (already in fr)", output);
    }

    [Fact]
    public async Task Sigint_during_the_first_of_two_targets_keeps_both_in_the_report()
    {
        using var dir = new TempDir();
        // 3000 cues sent one per batch keep the first target busy long enough for SIGINT to land
        // mid-translation.
        dir.File("big.srt", string.Concat(Enumerable.Range(1, 3000).Select(i => $"{i}\n00:00:01,000 --> 00:00:02,000\nLine {i}\n\n")));
        var env = server.Env("openai");
        env["AISRT_OpenAI__BatchSize"] = "1";
        using var run = new Watcher(dir.Path, env, "big.srt", "-s", "en", "-t", "fr,de", "-ni");

        await run.WaitForAsync("Started at");
        var (exit, output) = await run.InterruptAsync();

        // Exit code 2 is what a cancelled outcome adds up to, as the exit-code theory below also
        // checks. The target that never started is still reported as stopped.
        Assert.Equal(2, exit);
        Assert.Contains("[stopped] big.srt: translate to fr", output);
        Assert.Contains("[stopped] big.srt: translate to de", output);
    }

    [Fact]
    public void Scanning_leaves_out_own_outputs_sidecars_and_other_files()
    {
        using var dir = new TempDir();
        foreach (var name in new[]
                 {
                     "movie.mkv", "movie.en.srt", "movie.fa.fr.srt", "movie.aisrt.mkv", "movie_temp_audio.wav",
                     "other.srt", "other.en.BAK.srt", "other.en.recovered.srt", "notes.txt", "sub/deep.vtt",
                 })
            dir.File(name, "x");

        string[] Names(bool recursive) =>
            InputExpander.ScanDirectory(dir.Path, recursive).Select(p => Path.GetRelativePath(dir.Path, p)).ToArray();

        // Without recursion the folder scan keeps only movie.mkv and other.srt. With recursion
        // sub/deep.vtt is added after them.
        Assert.Equal(["movie.mkv", "other.srt"], Names(false));
        Assert.Equal(["movie.mkv", "other.srt", Path.Combine("sub", "deep.vtt")], Names(true));
    }

    [Fact]
    public void Expanding_marks_scanned_files_and_reports_what_matched_nothing()
    {
        using var dir = new TempDir();
        var named = dir.File("c.fr.srt", Srt);
        var fromGlob = dir.File("a.en.srt", Srt);
        var artifact = dir.File("a.en.bak.srt", Srt);
        var deep = dir.File("sub/d.en.srt", Srt);

        // A folder plus two named files. The scan contributes a.en.srt, and the named a.en.bak.srt
        // is kept even though a scan leaves such names out.
        var folder = InputExpander.Expand([dir.Path, named, artifact], recursive: false);
        Assert.Equal([fromGlob, named, artifact], folder.Files);
        Assert.Equal([dir.Path], folder.Directories);
        // Only files found by scanning the folder count as scanned. The explicitly named c.fr.srt
        // is listed once and is not marked scanned.
        Assert.Equal([fromGlob], folder.Scanned);

        // Glob patterns expand like a scan: their matches are marked scanned, and since no folder
        // is given, Directories stays empty.
        var glob = InputExpander.Expand(
            [Path.Combine(dir.Path, "*.en.srt"), Path.Combine(dir.Path, "*.vtt"), Path.Combine(dir.Path, "s*", "*.srt"), "nothere.srt"],
            recursive: true);
        Assert.Equal([fromGlob, deep], glob.Files);
        Assert.Equal([fromGlob, deep], glob.Scanned.Order());
        Assert.Empty(glob.Directories);
        Assert.Equal(3, glob.Missing.Count);
    }

    /// <summary>
    /// A failed outcome gives 1 unless it is optional, and a cancelled outcome gives 2 even next to
    /// a failure.
    /// </summary>
    [Theory]
    [InlineData("done skipped", 0)]
    [InlineData("done failed", 1)]
    [InlineData("optional", 0)]
    [InlineData("failed cancelled", 2)]
    public void Exit_code_is_what_the_outcomes_add_up_to(string statuses, int exit)
    {
        var report = new RunReport();
        report.AddRange(statuses.Split(' ').Select(s => s == "optional"
            ? new FileOutcome("f", "s", OutcomeStatus.Failed, Optional: true)
            : new FileOutcome("f", "s", Enum.Parse<OutcomeStatus>(s, ignoreCase: true))));

        Assert.Equal(exit, report.ExitCode);
    }

    /// <summary>The program running in the background, as Cli.RunAsync starts it, to be sent SIGINT.</summary>
    private sealed class Watcher : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        /// <summary>
        /// The child inherits no AISRT_ or *_API_KEY variables, and its config folder lives inside
        /// the temporary folder. Only the variables in env, applied last, shape the run.
        /// </summary>
        public Watcher(string workDir, Dictionary<string, string?> env, params string[] args)
        {
            // env resets SIGINT in case this test host was started with it ignored.
            var start = new ProcessStartInfo("/usr/bin/env")
            {
                WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Starts the built aisrt.dll from the test output folder with dotnet, through env.
            foreach (var arg in new[] { "--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "aisrt.dll") }.Concat(args))
                start.ArgumentList.Add(arg);
            foreach (var name in start.Environment.Keys.Where(n => n.StartsWith("AISRT_") || n.EndsWith("_API_KEY")).ToList())
                start.Environment.Remove(name);
            start.Environment["AISRT_CONFIG_DIR"] = Path.Combine(workDir, ".aisrt-config");
            start.Environment["AISRT_UPDATE_ENDPOINT"] = "off";
            foreach (var (name, value) in env) start.Environment[name] = value;

            _process = Process.Start(start)!;
            // Both streams land in one builder. The handlers run on other threads, so every read
            // and write takes its lock.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public async Task WaitForAsync(string text)
        {
            // Polls every 200 ms for up to 30 seconds, that is 150 checks, before giving up.
            for (var waited = 0; waited < 30_000; waited += 200)
            {
                lock (_output)
                    if (_output.ToString().Contains(text)) return;
                await Task.Delay(200);
            }

            // The timeout message carries everything collected so far, so a failed wait shows what
            // the program did print.
            lock (_output) throw new TimeoutException($"'{text}' never appeared in:\n{_output}");
        }

        public async Task<(int Exit, string Output)> InterruptAsync()
        {
            // kill -INT delivers SIGINT. The program then has 20 seconds to exit, after which the
            // timeout token cancels the wait with an exception.
            Process.Start("/bin/kill", ["-INT", _process.Id.ToString()])!.WaitForExit();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _process.WaitForExitAsync(timeout.Token);
            lock (_output) return (_process.ExitCode, _output.ToString());
        }

        public void Dispose()
        {
            // Kills a run still going, such as one left behind by a failed assertion, so no child
            // process outlives the test.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
