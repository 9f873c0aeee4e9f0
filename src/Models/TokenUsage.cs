using System.Threading;

namespace AiSrt.Models;

/// <summary>
/// Cumulative model token usage for one translation. Batches are sent in
/// parallel, so the counters are Interlocked, which is why this is a class
/// and never a `with` expression.
///
/// `--chars N` is a per-batch *input* budget: it caps what is sent, but gives no
/// idea of the cost, because source and target differ and input and output are
/// priced separately. This is the honest figure to read.
/// </summary>
public sealed class TokenUsage
{
    /// <summary>
    /// Token totals are long so a long run of batches cannot overflow them; request counts stay
    /// int.
    /// </summary>
    private long _input;
    private long _output;
    private int _requests;
    private int _unreported;

    public long InputTokens => Interlocked.Read(ref _input);

    public long OutputTokens => Interlocked.Read(ref _output);

    public int Requests => Volatile.Read(ref _requests);

    /// <summary>
    /// Requests the provider answered without any usage block.
    /// </summary>
    public int UnreportedRequests => Volatile.Read(ref _unreported);

    /// <summary>
    /// Record one request. Safe to call from parallel batches.
    /// </summary>
    public void Add(long input, long output, bool reported)
    {
        Interlocked.Add(ref _input, input);
        Interlocked.Add(ref _output, output);
        Interlocked.Increment(ref _requests);
        // An unreported request still counts toward Requests, so the token totals can understate
        // usage.
        if (!reported) Interlocked.Increment(ref _unreported);
    }

    /// <summary>
    /// The two values are read separately, so a concurrent Add may land between them.
    /// </summary>
    public (long InputTokens, long OutputTokens) Snapshot() => (InputTokens, OutputTokens);
}
