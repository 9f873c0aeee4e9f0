using System.Globalization;
using AiSrt.Helpers;
using AiSrt.Models;
using Microsoft.Extensions.Configuration;

namespace AiSrt.Services;

/// <summary>
/// Prices a model's token usage from the "Pricing" section of the configuration, with prices
/// quoted per million tokens, and estimates the tokens a translation will need.
/// </summary>
public sealed class CostEstimator
{
    private const string PricingSection = "Pricing";
    private const string ModelKey = "Model";
    private const string InputKey = "Input";
    private const string OutputKey = "Output";
    private const double MillionTokens = 1_000_000d;
    private const long LineOverheadChars = 16L;
    private const double CharsPerToken = 3d;
    private const double OutputExpansion = 1.3;

    private static readonly CultureInfo SummaryCulture = CultureInfo.InvariantCulture;

    private readonly Dictionary<string, (double Input, double Output)> _prices =
        new(StringComparer.OrdinalIgnoreCase);

    public CostEstimator(IConfiguration configuration)
    {
        foreach (var section in configuration.GetSection(PricingSection).GetChildren())
        {
            // An entry without a model name cannot be looked up, so it is skipped.
            var model = section[ModelKey]?.Trim();
            if (string.IsNullOrEmpty(model)) continue;

            // A missing price reads as -1, so an entry is kept only when both prices are present
            // and non-negative; a zero price is valid. A later entry for the same model, compared
            // without regard to case, replaces an earlier one.
            var input = section.GetDouble(InputKey, -1);
            var output = section.GetDouble(OutputKey, -1);
            if (input >= 0 && output >= 0)
                _prices[model] = (input, output);
        }
    }

    /// <summary>
    /// Prices are per million tokens: 200,000 input tokens at 2.5 and 50,000 output at 10 give
    /// (500,000 + 500,000) / 1,000,000 = 1.0. An unpriced model gives null rather than zero.
    /// </summary>
    public double? CostOf(string model, long inputTokens, long outputTokens)
        => _prices.TryGetValue(model, out var price)
            ? (inputTokens * price.Input + outputTokens * price.Output) / MillionTokens
            : null;

    /// <summary>
    /// Estimates the tokens of a translation before any request is sent. The input counts every
    /// text, plus the prompt once per request; the output counts the texts again, about thirty
    /// percent longer.
    /// </summary>
    public static (long InputTokens, long OutputTokens) EstimateTokens(
        IReadOnlyList<string> texts, int batchSize, int promptChars)
    {
        // Each text counts 16 characters more than its length, for the per-line overhead. The sum
        // is a long, so large inputs do not overflow.
        var chars = texts.Sum(t => t.Length + LineOverheadChars);
        // A batch cannot hold more texts than there are: the estimate counts the prompt once
        // per request the client would actually make.
        var requests = (int)Math.Ceiling(texts.Count / (double)Math.Max(1, batchSize));

        // Roughly 3 characters per token, rounded up: 3,000 text characters plus a 1,000-character
        // prompt sent 3 times give 6,000 / 3 = 2,000 input tokens.
        var inputTokens = (long)Math.Ceiling(
            (chars + (long)promptChars * requests) / CharsPerToken);
        // The same 3,000 characters give 3,000 × 1.3 / 3 = 1,300 output tokens; the prompt is not
        // counted in the output.
        var outputTokens = (long)Math.Ceiling(
            chars * OutputExpansion / CharsPerToken);
        return (inputTokens, outputTokens);
    }

    /// <summary>
    /// Formatted with the invariant culture rather than the current one, so the decimal
    /// separator is always a point.
    /// </summary>
    public static string FormatCost(double cost) =>
        cost < 0.01
            ? string.Create(SummaryCulture, $"${cost:0.0000}")
            : string.Create(SummaryCulture, $"${cost:0.00}");

    /// <summary>
    /// Returns "N input / N output tokens", plus "(≈ $X)" when the model is priced, plus a note when
    /// some answers carried no usage at all: the figures are then a <b>lower bound</b>.
    /// </summary>
    public string Describe(string model, long input, long output, TokenUsage? usage = null)
    {
        var tokens = string.Create(SummaryCulture, $"{input:N0} input / {output:N0} output tokens");

        var cost = CostOf(model, input, output);
        // A null usage, or one with no unreported requests, adds no note.
        var note = usage?.UnreportedRequests > 0 ? " (some answers carried no usage: a lower bound)" : string.Empty;
        return cost is null ? tokens + note : $"{tokens} (≈ {FormatCost(cost.Value)}){note}";
    }
}
