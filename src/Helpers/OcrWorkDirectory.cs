using Microsoft.Extensions.Logging;

namespace AiSrt.Helpers;

/// <summary>Best-effort cleanup of OCR working directories.</summary>
public static class OcrWorkDirectory
{
    /// <summary>
    /// Deletes <paramref name="path"/> recursively, logging — not throwing — on failure. Cleanup is executed in a
    /// finally block, so throwing would mask the real error of the operation that already failed.
    /// </summary>
    public static void TryDelete(string path, ILogger logger)
    {
        try
        {
            // A missing directory also throws DirectoryNotFoundException, an IOException, so an
            // already-removed folder only logs a warning.
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the message is logged, not the exception, since a leftover folder is not an
            // error worth a stack trace.
            logger.LogWarning(
                "Could not delete the OCR working directory {Dir}: {Message}",
                path, ex.Message);
        }
    }
}
