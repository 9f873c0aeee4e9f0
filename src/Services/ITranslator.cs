using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AiSrt.Models;

namespace AiSrt.Services
{
    /// <summary>
    /// Provider-agnostic abstraction over translation backends
    /// </summary>
    public interface ITranslator
    {
        string ProviderName { get; }

        string ModelName { get; }

        /// <summary>
        /// Token counts accumulate across all calls made on this instance.
        /// </summary>
        TokenUsage Usage { get; }

        /// <summary>
        /// When false, callers should not call CompleteVisionAsync.
        /// </summary>
        bool SupportsVision { get; }

        string GetSystemPrompt(string sourceName, string targetName);

        string GetUserInstructionPrompt(string sourceName, string targetName);

        /// <summary>
        /// Called before any batch is sent, so a bad key or unreachable model fails once up front
        /// instead of partway through a subtitle file.
        /// </summary>
        Task PreflightAsync(CancellationToken ct);

        /// <summary>
        /// Returns one translated string per block, in block order; callers pair results with
        /// blocks by index.
        /// </summary>
        Task<List<string>> TranslateBatchAsync(List<SubtitleBlock> blocks, string sourceLang, string targetLang, CancellationToken ct, string extraInstructions = null);

        /// <summary>
        /// Send an arbitrary text-only batch and receive a list of responses in the same order
        /// </summary>
        Task<IReadOnlyList<string>> CompleteBatchAsync(string systemPrompt, string userInstruction, IReadOnlyList<string> texts, CancellationToken ct);

        /// <summary>
        /// Send an arbitrary batch of images paired with a single text prompt and receive a list of responses in the same order
        /// </summary>
        Task<IReadOnlyList<string>> CompleteVisionAsync(string systemPrompt, string userInstruction, IReadOnlyList<byte[]> pngImages, CancellationToken ct);
    }
}
