using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// Runs one preflight per process per provider/model. The result is reused
/// if the same translator is built again, but never cached after a transient
/// rate-limit, unreachable-server, or server failure.
/// </summary>
internal static class ProviderPreflight
{
    /// <summary>
    /// Keys are "provider|model", compared case-insensitively. A null value records a passed
    /// preflight; a non-null value is a lasting failure that gets replayed.
    /// </summary>
    private static readonly Dictionary<string, TranslationProviderException?> PreflightResults = new(StringComparer.OrdinalIgnoreCase);

    public static async Task EnsureAsync(ITranslator translator, ProviderChoice provider, CancellationToken ct)
    {
        string key = provider.Name + "|" + translator.ModelName;
        if (PreflightResults.TryGetValue(key, out var previousFailure))
        {
            if (previousFailure is not null)
            {
                // A fresh exception gives each caller its own stack trace while keeping the stored
                // kind and message.
                throw new TranslationProviderException(previousFailure.Kind, previousFailure.Message);
            }

            return;
        }

        try
        {
            await translator.PreflightAsync(ct);
            PreflightResults[key] = null;
        }
        catch (TranslationProviderException ex)
        {
            // These failures may clear on a retry, so they are rethrown without being stored, and
            // the next build runs the preflight again.
            bool transient = ex.Kind is TranslationErrorKind.RateLimited or TranslationErrorKind.Unreachable or TranslationErrorKind.Server;
            if (!transient)
            {
                PreflightResults[key] = ex;
            }

            throw;
        }
    }
}
