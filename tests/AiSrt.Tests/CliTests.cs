/*
 * Drives the program end to end through Cli.RunAsync, which takes a working folder, environment
 * variables, typed input and arguments, and returns the exit code with the captured output and
 * error text. Each test works in its own TempDir, so saved configuration never carries over
 * between tests. Translation runs point the openai provider at the shared StubServer through
 * stub.Env, and the expected outputs show the stub putting the target language name in brackets
 * before each cue. The update test adds a local HTTP listener of its own to answer the update
 * check.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace AiSrt.Tests;

/// <summary>The program's start and its own commands: help, languages, providers, config, setup, the update notice.</summary>
public class CliTests(StubServer stub) : IClassFixture<StubServer>
{
    /// <summary>
    /// Two cues, so a run can show that both the first and the last cue reach the output.
    /// </summary>
    private const string Srt = "1\n00:00:01,000 --> 00:00:03,000\nHello there.\n\n2\n00:00:04,000 --> 00:00:06,000\nGood bye.\n";

    [Fact]
    public async Task Help_lists_the_options_and_no_file_is_an_error()
    {
        using var dir = new TempDir();
        // The two null arguments leave the environment and the typed input unset.
        var help = await Cli.RunAsync(dir.Path, null, null, "--help");
        Assert.Equal(0, help.Exit);
        Assert.Contains("--target", help.Out);

        // With no arguments the program has no file to work on, which ends in exit code 1 rather
        // than the help text.
        var none = await Cli.RunAsync(dir.Path, null, null);
        Assert.Equal(1, none.Exit);
        Assert.Contains("a file path is required", none.Err);
    }

    [Fact]
    public async Task Languages_are_listed_and_target_codes_checked_and_normalized()
    {
        using var dir = new TempDir();
        var table = await Cli.RunAsync(dir.Path, null, null, "--languages");
        Assert.Contains("pt  Portuguese", table.Out);

        dir.File("movie.srt", Srt);
        // The code is checked before any translation starts, so an unknown target ends the run
        // with exit code 1.
        var refused = await Cli.RunAsync(dir.Path, stub.Env("openai"), null, "movie.srt", "-t", "xx");
        Assert.Equal(1, refused.Exit);
        Assert.Contains("unsupported --target language 'xx'", refused.Err);

        // Targets are comma-separated and case-insensitive: "pt-br" becomes "pt-BR" and "FR"
        // becomes "fr", and each target gets its own file named with the normalized code.
        var run = await Cli.RunAsync(dir.Path, stub.Env("openai"), null, "movie.srt", "-s", "en", "-t", "pt-br,FR");
        Assert.Equal(0, run.Exit);
        Assert.Contains("[Portuguese (pt-BR)] Hello there.", dir.Read("movie.pt-BR.srt"));
        Assert.Contains("[French] Good bye.", dir.Read("movie.fr.srt"));
    }

    [Fact]
    public async Task Providers_show_their_state_and_the_default()
    {
        using var dir = new TempDir();
        // Environment variables with the AISRT_ prefix become configuration keys, a double
        // underscore standing for the ':' separator, so this defines a provider named mine with
        // its own base URL and makes it the default.
        var env = new Dictionary<string, string?>
        {
            ["OPENAI_API_KEY"] = "sk-test0123456789",
            ["AISRT_Providers__mine__BaseUrl"] = stub.Url + "/v1",
            ["AISRT_Translation__Provider"] = "mine",
        };
        var result = await Cli.RunAsync(dir.Path, env, null, "--providers");
        var lines = result.Out.Split('\n');
        // openai counts as ready because OPENAI_API_KEY is set, and is not marked default because
        // Translation:Provider names mine.
        Assert.Contains(lines, l => l.Contains("openai") && l.Contains("ready") && !l.Contains("default"));
        // anthropic has no key in this environment, while ollama is listed as needing none.
        Assert.Contains(lines, l => l.Contains("anthropic") && l.Contains("no key yet"));
        Assert.Contains(lines, l => l.Contains("ollama") && l.Contains("local, no key"));
        Assert.Contains(lines, l => l.TrimStart().StartsWith("mine") && l.Contains("<- default"));
    }

    [Fact]
    public async Task Config_sets_gets_lists_and_unsets_with_short_names()
    {
        using var dir = new TempDir();
        // Every call runs "config" plus the given words in the same folder, so each call sees what
        // the earlier ones saved.
        Task<CliResult> Config(params string[] args) => Cli.RunAsync(dir.Path, null, null, ["config", .. args]);

        // "Claude" is accepted as a short name and stored as the provider id anthropic, which get
        // prints back.
        Assert.Equal(0, (await Config("set", "provider", "Claude")).Exit);
        Assert.Equal("anthropic", (await Config("get", "provider")).Out.Trim());
        Assert.Equal(0, (await Config("set", "target", "pt-br")).Exit);
        Assert.Equal(0, (await Config("set", "OpenAI:ApiKey", "sk-secret-value-1234")).Exit);
        Assert.Equal(0, (await Config("set", "Translation:DetectSourceLanguage", "false")).Exit);

        // The listing shows the normalized target but must not print the API key set above; config
        // with no subcommand prints the same listing.
        var list = await Config("list");
        Assert.Contains("pt-BR", list.Out);
        Assert.DoesNotContain("sk-secret-value-1234", list.Out);
        Assert.Equal(list.Out, (await Config()).Out);

        Assert.Contains(".aisrt-config", (await Config("path")).Out);
        // After unset, get of the same key fails with exit code 1.
        Assert.Equal(0, (await Config("unset", "target")).Exit);
        Assert.Equal(1, (await Config("get", "target")).Exit);
    }

    [Theory]
    [InlineData("provider", "nope", "unknown provider 'nope'")]
    [InlineData("target", "french", "'french' is not a language code")]
    [InlineData("Translation:", "x", "is not a configuration key")]
    public async Task Config_refuses_bad_values_and_writes_nothing(string key, string value, string error)
    {
        using var dir = new TempDir();
        // Each bad value, an unknown provider, a word instead of a language code, or a key ending
        // in ':', is refused before anything is saved, so the config file is never created.
        var result = await Cli.RunAsync(dir.Path, null, null, "config", "set", key, value);
        Assert.Equal(1, result.Exit);
        Assert.Contains(error, result.Err);
        Assert.False(dir.Exists(".aisrt-config/config.json"));
    }

    [Fact]
    public async Task Setup_saves_the_provider_from_flags_and_from_answers_after_checking_it()
    {
        using var dir = new TempDir();
        // --no-test skips the access check, so this run needs no server; the flags are saved under
        // Translation and Providers in .aisrt-config/config.json.
        var flags = await Cli.RunAsync(dir.Path, null, null, "setup", "--provider", "mistral", "--api-key", "mk-0123456789", "--target", "es", "--no-test");
        Assert.Equal(0, flags.Exit);
        var saved = JsonNode.Parse(dir.Read(".aisrt-config/config.json"))!;
        Assert.Equal("mistral", (string?)saved["Translation"]!["Provider"]);
        Assert.Equal("es", (string?)saved["Translation"]!["DefaultTargetLanguage"]);
        Assert.Equal("mk-0123456789", (string?)saved["Providers"]!["mistral"]!["ApiKey"]);

        var env = new Dictionary<string, string?> { ["AISRT_Providers__mistral__BaseUrl"] = stub.Url + "/v1" };
        // The typed input answers the prompts in order: provider, API key, an empty answer, then
        // the target language; this run overwrites the key and target saved by the first.
        var asked = await Cli.RunAsync(dir.Path, env, "mistral\nmk-9876543210\n\nde\n", "setup");
        Assert.Equal(0, asked.Exit);
        // Without --no-test the setup checks the key against the mistral base URL, which the
        // environment points at the stub.
        Assert.Contains("Checking Mistral API access", asked.Out);
        saved = JsonNode.Parse(dir.Read(".aisrt-config/config.json"))!;
        Assert.Equal("de", (string?)saved["Translation"]!["DefaultTargetLanguage"]);
        Assert.Equal("mk-9876543210", (string?)saved["Providers"]!["mistral"]!["ApiKey"]);
    }

    [Fact]
    public async Task Update_notice_follows_the_endpoint_and_off_silences_it()
    {
        using var dir = new TempDir();
        dir.File("movie.srt", Srt);
        using var listener = new HttpListener();
        // Random.Next excludes its upper bound, so the listener takes a port from 20000 to 59999.
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Every request, whatever its path, gets the same JSON reporting 9.9.9 as available.
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = """{"updateAvailable":true,"latestVersion":"9.9.9","downloadUrl":"https://example.org/dl"}"""u8.ToArray();
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var env = stub.Env("openai");
        // AISRT_UPDATE_ENDPOINT sends the program's update check to the local listener.
        env["AISRT_UPDATE_ENDPOINT"] = $"http://127.0.0.1:{port}/api/updatecheck";
        var shown = await Cli.RunAsync(dir.Path, env, null, "movie.srt", "-s", "en", "-t", "fr");
        // The notice pairs the version from the JSON with the version of the program under test.
        Assert.Contains("A new version 9.9.9 is available (you have 1.0.0)", shown.Out);

        // The value "off" turns the check off, so the same kind of run prints no notice.
        env["AISRT_UPDATE_ENDPOINT"] = "off";
        var silent = await Cli.RunAsync(dir.Path, env, null, "movie.srt", "-s", "en", "-t", "de");
        Assert.DoesNotContain("A new version", silent.Out);
        listener.Stop();
    }
}
