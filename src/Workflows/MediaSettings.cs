namespace AiSrt.Workflows;

using AiSrt.Models;

/// <summary>
/// Shared options/settings for embedded-media commands:
/// which stream/subtitle track to use, the Whisper model, the audio language of the clip, the
/// provider override, and whether to mux the translation back into the original file.
/// </summary>
public sealed record MediaSettings
{
    /// <summary>Explicit stream/subtitle track selection, or <see langword="null"/>.</summary>
    public StreamSelection? StreamSelection { get; init; }

    /// <summary>Whisper model name, or <see langword="null"/>.</summary>
    public string? WhisperModel { get; init; }

    /// <summary>Language of the original audio track, or <see langword="null"/>.</summary>
    public string? AudioLanguage { get; init; }

    /// <summary>Provider override for translation steps.</summary>
    public ProviderChoice ProviderOverride { get; init; }

    /// <summary>Whether to mux the translated subtitle back into the original file via ffmpeg.</summary>
    public bool Mux { get; init; }
}
