using AiSrt.Models;

namespace AiSrt.Workflows
{
    /// <summary>
    /// The command-line choices that shape a translation run.
    /// </summary>
    public sealed record TranslationSettings
    {
        /// <summary>
        /// Null means no override was given, so the provider is resolved from the
        /// "Translation:Provider" setting instead.
        /// </summary>
        public ProviderChoice? ProviderOverride { get; init; }

        public bool Biblical { get; init; }

        public string? GlossaryPath { get; init; }

        public bool Condense { get; init; }

        public bool ToSrt { get; init; }

        /// <summary>
        /// Skips the cost prompt only; the cost estimate is still logged.
        /// </summary>
        public bool AssumeYes { get; init; }
    }
}
