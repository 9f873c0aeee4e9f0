using System;
using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// A translation provider returned an error, carrying the classified reason.
/// Thrown when the server answers with something that isn't a result, so that
/// callers driving the failover loop can decide whether to advance to the next
/// configured provider rather than failing on the first error.
/// </summary>
public sealed class TranslationProviderException : Exception
{
    /// <summary>
    /// Callers read this to decide whether to try the next provider or fail at once.
    /// </summary>
    public TranslationErrorKind Kind { get; }

    public TranslationProviderException(TranslationErrorKind kind, string message)
        : base(message) => Kind = kind;

    /// <summary>
    /// Keeps the underlying error, such as a network or parsing exception, alongside the classified
    /// kind.
    /// </summary>
    public TranslationProviderException(TranslationErrorKind kind, string message, Exception innerException)
        : base(message, innerException) => Kind = kind;
}
