using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AiSrt.Services;

/// <summary>
/// Holds the active <see cref="ITranslator"/> with its <see cref="HttpClient"/> and request options.
/// Disposing it disposes the <see cref="HttpClient"/>.
/// </summary>
public sealed class TranslatorSetup : IDisposable
{
    private readonly HttpClient _httpClient;

    internal TranslatorSetup(HttpClient httpClient, ITranslator translator, int batchSize, int maxLineLength)
    {
        _httpClient = httpClient;
        Translator = translator;
        BatchSize = batchSize;
        MaxLineLength = maxLineLength;
    }

    public ITranslator Translator { get; }

    /// <summary>How many subtitle blocks are sent per request.</summary>
    public int BatchSize { get; }

    /// <summary>Maximum characters per rendered line.</summary>
    public int MaxLineLength { get; }

    public void Dispose() => _httpClient.Dispose();
}
