using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace AiSrt.Tests;

/// <summary>The rules the start and the settings rest on: language tags, the settings file, provider names and keys.</summary>
public class RulesTests
{
    [Theory]
    [InlineData("fr", true)]
    [InlineData("PT-br", true)]
    [InlineData("es-419", true)]
    [InlineData("zh-Hant", true)]
    [InlineData("xx", false)]
    [InlineData("pt_BR", false)]
    [InlineData("french", false)]
    [InlineData("zh-Hant-TW", false)]
    public void Language_tags_are_checked(string code, bool supported) =>
        Assert.Equal(supported, LanguageHelper.IsSupported(code));

    [Fact]
    public void Language_tags_are_normalized_and_matched()
    {
        Assert.Equal("pt-BR", LanguageHelper.Normalize("PT-br"));
        Assert.Equal("zh-Hant", LanguageHelper.Normalize("ZH-HANT"));
        Assert.Equal("pt", LanguageHelper.BaseCode("pt-BR"));
        Assert.True(LanguageHelper.AreSame("pt-br", "PT-BR"));
        Assert.False(LanguageHelper.AreSame("pt", "pt-BR"));
        Assert.True(LanguageHelper.Satisfies("pt", "pt-BR"));
        Assert.False(LanguageHelper.Satisfies("fr", "pt"));
        Assert.True(LanguageHelper.IsFileNameLanguageSuffix("und"));
        Assert.False(LanguageHelper.IsFileNameLanguageSuffix("converted"));
        Assert.Null(LanguageHelper.GetLanguageName("und"));
        Assert.Equal("[Traduction introuvable]", LanguageHelper.GetTranslationNotFoundMessage("fr"));
        Assert.Equal("[Translation not found]", LanguageHelper.GetTranslationNotFoundMessage("sw"));
    }

    [Theory]
    [InlineData("claude", "anthropic")]
    [InlineData(" GROK ", "xai")]
    [InlineData("google", "gemini")]
    [InlineData("Mistral", "mistral")]
    [InlineData("azure-openai", "azure")]
    [InlineData("mine", "mine")]
    public void Provider_names_and_aliases_are_parsed(string value, string name)
    {
        var configuration = Config(("Providers:mine:BaseUrl", "http://127.0.0.1:1/v1"));
        Assert.True(TranslatorFactory.TryParseProvider(value, configuration, out var choice));
        Assert.Equal(name, choice.Name);
    }

    [Fact]
    public void Unknown_provider_is_refused_and_a_misspelt_setting_resolves_to_nothing()
    {
        var configuration = Config(("Translation:Provider", "openia"), ("Providers:nourl:Model", "m"));
        Assert.False(TranslatorFactory.TryParseProvider("nourl", configuration, out _));
        Assert.Null(TranslatorFactory.Resolve(null, configuration, NullLogger.Instance));
        Assert.Equal("openai", TranslatorFactory.Resolve(null, Config(), NullLogger.Instance)!.Name);
    }

    [Theory]
    [InlineData("sk-valid-key", true)]
    [InlineData("ANTHROPIC_API_KEY", false)]
    [InlineData("sk-key\u201d", false)]
    [InlineData("", false)]
    public void Api_key_from_the_settings_is_checked_for_shape(string key, bool usable)
    {
        var provider = new ProviderChoice(TranslationProvider.Anthropic, "anthropic");
        Environment.SetEnvironmentVariable("CLAUDE_API_KEY", null);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
        Assert.Equal(usable, TranslatorFactory.IsConfigured(provider, Config(("Anthropic:ApiKey", key))));
    }

    [Fact]
    public void Settings_file_keeps_key_case_types_values_and_unsets()
    {
        using var dir = new TempDir();
        var previous = Environment.GetEnvironmentVariable("AISRT_CONFIG_DIR");
        Environment.SetEnvironmentVariable("AISRT_CONFIG_DIR", dir.Path);
        try
        {
            UserConfigStore.Set("Translation:Provider", "openai");
            UserConfigStore.Set("translation:provider", "mistral");
            UserConfigStore.Set("Translation:MaxCharsPerSecond", "17.5");
            UserConfigStore.Set("Translation:Condense", "True");
            Assert.Equal(
                [("Translation:Provider", "mistral"), ("Translation:MaxCharsPerSecond", "17.5"), ("Translation:Condense", "true")],
                UserConfigStore.List());
            Assert.Contains("\"Condense\": true", dir.Read("config.json"));

            Assert.True(UserConfigStore.Unset("TRANSLATION:CONDENSE"));
            Assert.False(UserConfigStore.Unset("Ocr:Engine"));
            Assert.Throws<ArgumentException>(() => UserConfigStore.Set("Translation::Provider", "x"));
            Assert.Equal(2, UserConfigStore.List().Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AISRT_CONFIG_DIR", previous);
        }
    }

    private static IConfiguration Config(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))).Build();
}
