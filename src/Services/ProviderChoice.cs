using AiSrt.Models;

namespace AiSrt.Services;

/// <summary>
/// A concrete provider and its effective model — what the failover chain is built from.
/// </summary>
public sealed record ProviderChoice(TranslationProvider Kind, string Name)
{
    /// <summary>
    /// Prints the model name alone; the provider kind is not shown.
    /// </summary>
    public override string ToString() => Name;
}
