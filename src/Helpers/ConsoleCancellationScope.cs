using Microsoft.Extensions.Logging;

namespace AiSrt.Helpers;

/// <summary>
/// Coordinates Ctrl+C handling for long-running commands.
/// The first Ctrl+C asks for confirmation; the second immediately stops the command.
/// </summary>
public sealed class ConsoleCancellationScope : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _operationName;
    private readonly ConsoleCancelEventHandler _handler;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// These fields are volatile because the Ctrl+C handler runs on a different thread from the
    /// command and from Dispose.
    /// </summary>
    private volatile bool _awaitingConfirmation;
    private volatile bool _userCancelled;
    private volatile bool _disposed;

    public ConsoleCancellationScope(ILogger logger, string operationName)
    {
        _logger = logger;
        _operationName = operationName;
        // The delegate is stored so Dispose can unsubscribe the same instance.
        _handler = OnCancelKeyPress;
        Console.CancelKeyPress += _handler;
    }

    public CancellationToken Token => _cts.Token;
    public bool IsUserCancelled => _userCancelled;

    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        // Once cancelled, later presses never prompt again.
        if (_userCancelled)
        {
            // Late Ctrl+C after cancellation: let the process end while an interactive prompt is open,
            // otherwise keep the process until the run winds down and this scope is disposed.
            e.Cancel = !ConsolePrompt.IsOpen;
            return;
        }

        // Without this, the default Ctrl+C behaviour terminates the process immediately.
        e.Cancel = true;

        // A press that arrives while the first confirmation is still pending stops without asking.
        if (_awaitingConfirmation)
        {
            _logger.LogWarning("Second Ctrl+C detected. Force stopping...");
            Cancel();
            return;
        }

        if (!ConsolePrompt.IsInteractive)
        {
            // An unanswered prompt could park the app forever; stop, like selecting 'No' at an empty prompt.
            Console.WriteLine();
            _logger.LogWarning("Ctrl+C detected during {Operation}. Non-interactive mode: stopping without confirmation.", _operationName);
            Cancel();
            return;
        }

        _awaitingConfirmation = true;

        Console.WriteLine();
        _logger.LogWarning("Ctrl+C detected during {Operation}.", _operationName);

        // Per the message logged, false means another prompt is already waiting; the command is
        // cancelled rather than stacking a second prompt.
        if (!ConsolePrompt.TryPrompt("Are you sure you want to stop? (Y/N): ", out var confirmation))
        {
            _logger.LogWarning("Ctrl+C detected while a prompt is waiting. Cancelling {Operation} - answer the prompt (or press Enter) to continue.", _operationName);
            Cancel();
            return;
        }

        // _awaitingConfirmation stays true, so the next Ctrl+C force-stops.
        if (confirmation is null)
        {
            Console.WriteLine(); // the EOF line of '(Y/N):' is unterminated, like any prompt closed by EOF
            _logger.LogWarning("No answer available on stdin (EOF). Continuing {Operation}. Press Ctrl+C again to force stop.", _operationName);
            return;
        }

        if (_disposed)
        {
            // The answer raced the operation's success/failure: nothing is stopped, so never promise it.
            _awaitingConfirmation = false;
            _logger.LogInformation("{Operation} already finished. The cancellation answer no longer applies.", _operationName);
            return;
        }

        var normalized = confirmation.Trim();
        // Only "Y" or "Yes" stops the command; an empty line or any other answer continues.
        var stop = string.Equals(normalized, "Y", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "Yes", StringComparison.OrdinalIgnoreCase);

        if (stop)
        {
            _logger.LogWarning("User confirmed cancellation. Finishing the current step and stopping {Operation}...", _operationName);
            Cancel();
            return;
        }

        _logger.LogInformation("Cancellation aborted by user. Continuing {Operation}...", _operationName);
        // Reset so that the next Ctrl+C asks again.
        _awaitingConfirmation = false;
    }

    /// <summary>Requests cancellation without ever throwing out of the CLI.</summary>
    private void Cancel()
    {
        _userCancelled = true; // before Cancel() so anyone observing the token already sees it
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The scope was already disposed before the cancellation arrived; this must not turn
            // into an unhandled exception at exit.
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before unsubscribing, so a handler already running sees it at the answer check and
        // does not act on a finished operation.
        _disposed = true;

        // A confirmation prompt may still be reading stdin, so the user is told to press Enter to
        // release it.
        if (_awaitingConfirmation)
        {
            Console.WriteLine();
            Console.WriteLine($"{_operationName} finished - the confirmation above no longer applies. Press Enter to continue.");
        }

        Console.CancelKeyPress -= _handler;
        // This runs after unsubscribing, but a handler already in flight can still call Cancel(),
        // which is why Cancel() catches ObjectDisposedException.
        _cts.Dispose();
    }
}
