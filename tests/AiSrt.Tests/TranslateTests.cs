using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Kind = AiSrt.Models.TranslationErrorKind;

namespace AiSrt.Tests;

/// <summary>`aisrt movie.srt -t fr` run as a user runs it, against the stand-in translation server.</summary>
public class TranslateTests(StubServer server) : IClassFixture<StubServer>
{
    private static readonly string[] German = ["Ich weiß nicht, was das ist.", "Das ist nicht mein Hund.", "Ich habe sie gesehen.", "Wir gehen jetzt.", "Die Katze ist hier.", "Bis morgen!"];

    private static string Srt(params string[] texts) =>
        string.Concat(texts.Select((t, i) => $"{i + 1}\n00:00:{2 * i:00},000 --> 00:00:{2 * i + 1:00},500\n{t}\n\n"));

    private static List<SubtitleBlock> Blocks(TempDir dir, string name) => SrtParser.Parse(Path.Combine(dir.Path, name), NullLogger.Instance);

    private Task<CliResult> Run(TempDir dir, Dictionary<string, string?> env, string? stdin, string args) =>
        Cli.RunAsync(dir.Path, env, stdin, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    [Theory]
    [InlineData("openai")]
    [InlineData("anthropic")]
    [InlineData("gemini")]
    [InlineData("xai")]
    [InlineData("ollama")]
    [InlineData("mistral")]
    [InlineData("myhost")]
    public async Task Each_provider_kind_translates_into_two_targets(string provider)
    {
        using var dir = new TempDir();
        dir.File("movie.srt", Srt(German));
        var env = server.Env(provider);
        env["MISTRAL_API_KEY"] = "mk-test0123456789";
        env["AISRT_Providers__mistral__BaseUrl"] = env["AISRT_Providers__myhost__BaseUrl"] = server.Url + "/v1";
        env["AISRT_Providers__myhost__Auth"] = "none";

        var run = await Run(dir, env, null, "movie.srt -s de -t fr,es");

        Assert.Equal(0, run.Exit);
        Assert.Contains("Usage for this file: ", run.Out);
        var source = Blocks(dir, "movie.srt");
        foreach (var (code, name) in new[] { ("fr", "French"), ("es", "Spanish") })
        {
            var output = Blocks(dir, $"movie.{code}.srt");
            Assert.Equal(source.Select(b => b.Time), output.Select(b => b.Time));
            Assert.Equal(source.Select(b => $"[{name}] {b.TextLines[0]}"), output.Select(b => string.Join(" ", b.TextLines)));
        }
    }

    [Theory]
    [InlineData("movie.srt", "-s de -t fr", false, "from German to French")]
    [InlineData("movie.de.srt", "-t fr", false, "from German to French")]
    [InlineData("movie.srt", "-t fr", true, "Source language detected: de")]
    [InlineData("movie.srt", "-t fr", false, "assuming 'en'")]
    [InlineData("movie.srt", "-s fr -t fr", false, "is already in 'fr'. Skipping.")]
    public async Task The_source_language_comes_from_the_option_the_name_the_text_or_the_default(string file, string args, bool detect, string expected)
    {
        using var dir = new TempDir();
        dir.File(file, Srt(German));
        var env = server.Env("openai");
        env["AISRT_Translation__DetectSourceLanguage"] = detect.ToString();

        var run = await Run(dir, env, null, file + " " + args);

        Assert.Equal(0, run.Exit);
        Assert.Contains(expected, run.Out);
    }

    [Theory]
    [InlineData("missing key", "\"OpenAI:ApiKey\"")]
    [InlineData("/status/401", "OpenAI error (HTTP 401): stand-in error 401 Set a valid key")]
    [InlineData("/status/429", "retrying (1/1) after 2s...\nerror: OpenAI error (HTTP 429)")]
    [InlineData("down", "API request failed")]
    public async Task Provider_failures_stop_with_the_reason(string failure, string expected)
    {
        using var dir = new TempDir();
        dir.File("movie.srt", Srt(German));
        var env = server.Env("openai", failure.StartsWith('/') ? failure : null);
        if (failure == "missing key") env["OPENAI_API_KEY"] = "";
        if (failure == "down") env["AISRT_OpenAI__BaseUrl"] = "http://127.0.0.1:1/v1";

        var run = await Run(dir, env, null, "movie.srt -s de -t fr");

        Assert.Equal(1, run.Exit);
        Assert.Contains(expected, run.All);
    }

    [Theory]
    [InlineData("y\n", 2)]
    [InlineData("n\n", 0)]
    public async Task A_partial_translation_is_resumed_when_the_user_agrees(string answer, int kept)
    {
        using var dir = new TempDir();
        dir.File("movie.srt", Srt(German));
        dir.File("movie.fr.srt", Srt(German.Take(3).Select(t => "[OLD] " + t).ToArray()));

        var run = await Run(dir, server.Env("openai"), answer, "movie.srt -s de -t fr");

        Assert.Contains("Found a partial translation (3/6 blocks)", run.Out);
        var output = Blocks(dir, "movie.fr.srt");
        Assert.Equal(6, output.Count);
        Assert.Equal(kept, output.Count(b => b.TextLines[0].StartsWith("[OLD]")));
        Assert.Equal(3, Blocks(dir, "movie.fr.bak.srt").Count);
    }

    [Fact]
    public async Task A_complete_translation_is_backed_up_and_another_tracks_one_stacked()
    {
        using var dir = new TempDir();
        dir.File("movie.en.srt", Srt(German));
        dir.File("movie.de.srt", Srt(German).Replace("00:00:", "00:01:"));
        var env = server.Env("openai");

        await Run(dir, env, null, "movie.en.srt -t fr");
        var again = await Run(dir, env, null, "movie.en.srt -t fr");
        var other = await Run(dir, env, null, "movie.de.srt -t fr");

        Assert.Contains("Existing file backed up to movie.fr.bak.srt", again.Out);
        Assert.Contains("Writing to movie.de.fr.srt instead", other.Out);
        Assert.StartsWith("00:00:", Blocks(dir, "movie.fr.srt")[0].Time);
        Assert.StartsWith("00:01:", Blocks(dir, "movie.de.fr.srt")[0].Time);
    }

    [Fact]
    public async Task A_glossary_is_found_by_default_and_given_with_g()
    {
        using var dir = new TempDir();
        dir.File("sub/movie.srt", Srt(German));
        dir.File("aisrt-glossary.txt", "Hund = chien\n");
        dir.File("other.txt", "Katze\n");
        var env = server.Env("openai");

        var found = await Run(dir, env, null, "sub/movie.srt -s de -t fr");
        var given = await Run(dir, env, null, "sub/movie.srt -s de -t es -g other.txt");

        Assert.Contains("Glossary aisrt-glossary.txt: 1 term(s).", found.Out);
        Assert.Contains("Glossary other.txt: 1 term(s).", given.Out);
    }

    [Fact]
    public async Task Condense_shortens_a_block_too_fast_to_read()
    {
        using var dir = new TempDir();
        dir.File("movie.srt", Srt(German.Append("Das ist ein sehr langer Satz, den niemand so schnell lesen kann.").ToArray()));

        var run = await Run(dir, server.Env("openai"), null, "movie.srt -s de -t fr --condense");

        Assert.Contains("Condensing 3 subtitle(s) that are too fast to read...", run.Out);
        Assert.Contains("every subtitle is within 20 characters per second", run.Out);
        Assert.True(string.Join(" ", Blocks(dir, "movie.fr.srt")[6].TextLines).Length <= 30);
    }

    [Theory]
    [InlineData("", false)]
    [InlineData(" -y", true)]
    public async Task A_priced_estimate_above_the_threshold_asks_first(string yes, bool translated)
    {
        using var dir = new TempDir();
        dir.File("movie.srt", Srt(German));
        var env = server.Env("openai");
        (env["AISRT_Pricing__0__Model"], env["AISRT_Pricing__0__Input"], env["AISRT_Pricing__0__Output"]) = ("gpt-4o-mini", "0.15", "0.6");
        env["AISRT_Translation__ConfirmCostAbove"] = "0";

        var run = await Run(dir, env, "n\n", "movie.srt -s de -t fr" + yes);

        Assert.Contains("Estimated cost: ≈ $", run.Out);
        Assert.Equal(!translated, run.Out.Contains("Continue? (Y)es / (N)o / (A)ll"));
        Assert.Equal(translated, dir.Exists("movie.fr.srt"));
    }
}

/// <summary>The rules the translate job rests on, tested on the classes themselves.</summary>
public class TranslatorRulesTests
{
    /// <summary>Keeps each request and answers it with a canned reply.</summary>
    private sealed class Canned(Func<int, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<(string Uri, JsonNode Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Sent.Add((request.RequestUri!.ToString(), JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!));
            return reply(Sent.Count);
        }
    }

    private static TranslatorBase Make(string kind, HttpMessageHandler handler)
    {
        var (c, s, u, log) = (new HttpClient(handler), "sys {0} {1}", "Translate {0} to {1}", NullLogger.Instance);
        return kind switch
        {
            "openai" => new OpenAiTranslator(c, "http://x/v1", "gpt", 0.5, 1, s, u, log),
            "anthropic" => new AnthropicTranslator(c, "http://x/v1", "claude", 0.3, 100, 1, s, u, log),
            "gemini" => new GeminiTranslator(c, "http://x/v1beta", "gem", null, "low", 1, s, u, log),
            "xai" => new XaiTranslator(c, "http://x/v1", "grok", 0.3, 1, s, u, log),
            "ollama" => new OllamaTranslator(c, "http://x", "llama", 0.3, 4096, 1, s, u, "FORMAT", log),
            _ => new GenericOpenAiTranslator(c, new OpenAiCompatibleProfile { Name = "host", Label = "Host", BaseUrl = "http://x/v1", EnvVariables = [] }, null, 1, s, u, log),
        };
    }

    private static HttpResponseMessage Reply(string kind, string text, HttpStatusCode status = HttpStatusCode.OK) => new(status)
    {
        Content = new StringContent(status != HttpStatusCode.OK ? text : JsonSerializer.Serialize<object>(kind switch
        {
            "anthropic" => new { content = new[] { new { type = "text", text } }, usage = new { input_tokens = 7, output_tokens = 3 } },
            "gemini" => new { candidates = new[] { new { content = new { parts = new[] { new { text } } } } }, usageMetadata = new { promptTokenCount = 7, candidatesTokenCount = 3 } },
            _ => new { choices = new[] { new { message = new { content = text } } }, usage = new { prompt_tokens = 7, completion_tokens = 3 } },
        })),
    };

    private static List<SubtitleBlock> Texts(params string[] texts) =>
        texts.Select((t, i) => new SubtitleBlock { Index = i + 1, Time = "00:00:01,000 --> 00:00:02,000", TextLines = [t] }).ToList();

    private static JsonNode? At(JsonNode node, string path) =>
        path.Split('/').Aggregate((JsonNode?)node, (n, p) => int.TryParse(p, out var i) ? n?[i] : n?[p]);

    private static string Text(JsonNode body, string path = "messages/1/content") => At(body, path)!.ToString().ReplaceLineEndings("\n");

    [Theory]
    [InlineData("openai", "/v1/chat/completions", "temperature", "0.5")]
    [InlineData("anthropic", "/v1/messages", "max_tokens", "100")]
    [InlineData("gemini", "/v1beta/models/gem:generateContent", "generationConfig/thinkingConfig/thinkingLevel", "low")]
    [InlineData("xai", "/v1/chat/completions", "model", "grok")]
    [InlineData("ollama", "/v1/chat/completions", "options/num_ctx", "4096")]
    [InlineData("host", "/v1/chat/completions", "model", null)]
    public async Task Each_translator_sends_its_own_request_and_reads_its_reply(string kind, string path, string field, string? value)
    {
        var (system, user) = kind switch
        {
            "anthropic" => ("system", "messages/0/content"),
            "gemini" => ("systemInstruction/parts/0/text", "contents/0/parts/0/text"),
            _ => ("messages/0/content", "messages/1/content"),
        };
        var handler = new Canned(_ => Reply(kind, "a\n===END_BLOCK===\nb\n===END_BLOCK===\n"));
        var translator = Make(kind, handler);

        var result = await translator.TranslateBatchAsync(Texts("A", "B"), "en", "fr", default, "Glossary rule");

        Assert.Equal(["a", "b"], result);
        Assert.Equal((7L, 3L), translator.Usage.Snapshot());
        var (sentUri, body) = Assert.Single(handler.Sent);
        Assert.Equal("http://x" + path, sentUri);
        Assert.Equal(kind == "ollama" ? "sys English French\nFORMAT" : "sys English French", At(body, system)!.ToString());
        Assert.Equal("Translate English to French\nGlossary rule\nA\n===END_BLOCK===\nB\n===END_BLOCK===\n", Text(body, user));
        Assert.Equal(value, At(body, field)?.ToString());
    }

    [Theory]
    [InlineData("openai", 429, "{\"error\":{\"code\":\"insufficient_quota\"}}", Kind.QuotaExhausted, "add credit")]
    [InlineData("openai", 401, "{\"error\":{\"message\":\"bad key\"}}", Kind.Auth, "(HTTP 401): bad key Set a valid key")]
    [InlineData("anthropic", 400, "credit balance too low", Kind.QuotaExhausted, "Plans & Billing")]
    [InlineData("gemini", 400, "{\"error\":{\"status\":\"API_KEY_INVALID\"}}", Kind.Auth, "\"Gemini:ApiKey\"")]
    [InlineData("xai", 400, "{\"error\":\"Incorrect API key provided\"}", Kind.Auth, "Incorrect API key provided Set a valid key")]
    [InlineData("xai", 429, "{\"error\":\"no credits left\"}", Kind.QuotaExhausted, "console.x.ai")]
    [InlineData("ollama", 404, "model not found", Kind.ModelNotFound, "ollama pull llama")]
    [InlineData("host", 402, "{\"message\":\"Insufficient balance\"}", Kind.QuotaExhausted, "Insufficient balance Your Host account")]
    [InlineData("host", 400, "<html>", Kind.Unknown, "No model is set")]
    public async Task Each_translator_classifies_an_error_and_gives_its_hint(string kind, int status, string body, TranslationErrorKind expected, string message)
    {
        var translator = Make(kind, new Canned(_ => Reply(kind, body, (HttpStatusCode)status)));

        var error = await Assert.ThrowsAsync<TranslationProviderException>(() => translator.CompleteBatchAsync("s", "u", ["t"], default));

        Assert.Equal(expected, error.Kind);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Missing_translations_are_asked_again_then_padded_and_extra_ones_dropped()
    {
        string[] replies = ["a\n===END_BLOCK===", "b\n===END_BLOCK===", "", ""];
        var handler = new Canned(n => Reply("openai", replies[n - 1]));

        var result = await Make("openai", handler).TranslateBatchAsync(Texts("A", "B", "C"), "en", "fr", default);

        Assert.Equal(["a", "b", "C\n[Traduction introuvable]"], result);
        Assert.Equal(4, handler.Sent.Count);
        Assert.EndsWith("B\n===END_BLOCK===\nC\n===END_BLOCK===\n", Text(handler.Sent[1].Body));

        var extra = Make("openai", new Canned(_ => Reply("openai", "a\n---END_BLOCK---\nb\n===END_BLOCK===\nc")));
        Assert.Equal(["a", "b"], await extra.TranslateBatchAsync(Texts("A", "B"), "en", "fr", default));
    }

    [Fact]
    public void Srt_files_are_parsed_with_bom_and_crlf_and_malformed_blocks_skipped()
    {
        using var dir = new TempDir();
        var path = dir.File("a.srt", "\uFEFF1\r\n00:00:01,000 --> 00:00:02,000\r\nOne\r\nTwo\r\n\r\nno index\r\n00:00:03,000 --> 00:00:04,000\r\n\r\n3\r\n00:00:05,000 --> 00:00:06,000  \r\nThree");

        var blocks = SrtParser.Parse(path, NullLogger.Instance);

        Assert.Equal([1, 3], blocks.Select(b => b.Index));
        Assert.Equal(["One", "Two"], blocks[0].TextLines);
        Assert.Equal("00:00:05,000 --> 00:00:06,000", blocks[1].Time);
    }

    [Theory]
    [InlineData("one two three four", 9, "one two\nthree\nfour")]
    [InlineData("a supercalifragilistic b", 5, "a\nsupercalifragilistic\nb")]
    [InlineData(" kept \n\n line  break ", 50, "kept\nline break")]
    public void Lines_are_broken_at_words_within_the_length(string text, int max, string expected) =>
        Assert.Equal(expected, SrtParser.BreakLines(text, max));

    [Fact]
    public async Task Blocks_too_fast_to_read_are_found_and_condensed()
    {
        var blocks = Texts("This line is far too long for one second", "<i>Short</i> one", "Unmeasured words here, a lot of them");
        blocks[1].Time = "0:00:01.00 --> 0:00:02.00";
        blocks[2].Time = "00:00:02,000 --> 00:00:02,000";
        var checker = new ReadingSpeedChecker(NullLogger.Instance, 20, "condense", "Shorten");
        var handler = new Canned(_ => Reply("openai", "[20] Far too long\n===END_BLOCK==="));

        Assert.Equal([0], checker.FindSlowBlocks(blocks));
        Assert.Equal(1, await checker.CondenseAsync(Make("openai", handler), blocks, [0], 10, 8, default));
        Assert.Equal(["Far too", "long"], blocks[0].TextLines);
        Assert.EndsWith("Shorten\n[20] This line is far too long for one second\n===END_BLOCK===\n", Text(handler.Sent[0].Body));
        Assert.Empty(checker.FindSlowBlocks(blocks));
    }

    [Fact]
    public void A_glossary_names_the_whole_words_it_finds_and_is_looked_up_next_to_the_file()
    {
        using var dir = new TempDir();
        var glossary = Glossary.Load(dir.File("g.txt", "# terms\nJedi = Jédi\nLuke\n = orphan\n"), NullLogger.Instance);

        Assert.Equal("Use this glossary for the terms below, wherever they occur:\n- \"Jedi\": translate as \"Jédi\"\n- \"Luke\": keep as is",
            glossary.InstructionFor(["the jedi,", "LUKE!"]));
        Assert.Null(glossary.InstructionFor(["Jedis and Lukewarm"]));

        var movie = dir.File("a/b/movie.de.srt", "");
        Assert.Null(Glossary.FindDefault(movie));
        var shared = dir.File("aisrt-glossary.txt", "");
        Assert.Equal(shared, Glossary.FindDefault(movie));
        Assert.Equal(dir.File("a/movie.glossary.txt", ""), Glossary.FindDefault(movie));
    }

    [Theory]
    [InlineData("movie.de.srt", "de")]
    [InlineData("dir/movie.PT-br.srt", "pt-BR")]
    [InlineData("movie.srt", null)]
    [InlineData("movie.und.srt", null)]
    public void The_source_language_is_read_from_the_file_name(string path, string? expected) =>
        Assert.Equal(expected, SourceLanguageDetector.FromFileName(path));
}
