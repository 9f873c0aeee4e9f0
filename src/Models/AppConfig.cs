namespace AiSrt.Models;

/// <summary>How the subtitle text was recovered for one item.</summary>
public enum SubtitleExtraction
{
    /// <summary>Existing text of the file.</summary>
    Text,

    /// <summary>Recognition of the bitmap subtitles.</summary>
    Ocr,

    /// <summary>
    /// No subtitle text was recovered for the item.
    /// </summary>
    None,
}

/// <summary>Why a call to a translation provider failed.</summary>
public enum TranslationErrorKind
{
    /// <summary>Missing or rejected key (HTTP 401).</summary>
    Auth,

    /// <summary>Key accepted, account or project forbidden (HTTP 403).</summary>
    Forbidden,

    /// <summary>Quota exhausted on the account itself.</summary>
    QuotaExhausted,

    /// <summary>Transient traffic limit (HTTP 429 without proof of an exhausted quota).</summary>
    RateLimited,

    /// <summary>Model unknown or unavailable (HTTP 404). For Ollama, check <c>ollama list</c>.</summary>
    ModelNotFound,

    /// <summary>Remote server not reachable (Ollama not running).</summary>
    Unreachable,

    /// <summary>Server-side fault.</summary>
    Server,

    /// <summary>Any other failure.</summary>
    Unknown,
}

/// <summary>Which translation service an <c>aisrt --translate</c> translates with.</summary>
public enum TranslationProvider
{
    /// <summary>OpenAI's API.</summary>
    OpenAi,

    /// <summary>A locally running Ollama server.</summary>
    Ollama,

    /// <summary>Anthropic's Messages API.</summary>
    Anthropic,

    /// <summary>Google's Gemini API.</summary>
    Gemini,

    /// <summary>xAI's API.</summary>
    Xai,

    /// <summary>Fully user-defined: OpenAI's protocol, with the endpoint, key and model from configuration.</summary>
    OpenAiCompatible,
}
