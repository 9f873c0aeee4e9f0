namespace AiSrt.Helpers;

/// <summary>
/// The single gateway for asking the user a question on the console (issue #82).
/// Every reader takes <b>this lock before it even looks at stdin</b>: concurrent
/// ReadLines split an answer between two of them, and stdin can hold exactly one answer.
/// When interactive prompts are disabled there is no one to ask: the lock is not taken at
/// all and the caller gets no answer instead of stalling.
/// </summary>
public static class ConsolePrompt
{
    private static readonly object StdinLock = new();

    // Stays true only while a prompt is on screen - the notice thread reads it to keep a
    // log line out of the middle of the prompt the user is being asked to answer.
    private static volatile bool _isOpen;
    /// <summary>
    /// Starts true; nothing shown sets it back once disabled.
    /// </summary>
    private static volatile bool _isInteractive = true;

    /// <summary>Is someone at the keyboard? A console attached is not enough - a build
    /// script run from a terminal has one, and no human to give it.</summary>
    public static bool IsInteractive => _isInteractive;

    /// <summary>Called at the one point where interaction is decided - the TUI launcher -
    /// never per prompt. Once the screen is drawn, stdin is owned by ReadKey and stdout by
    /// the frame buffer; a Console.ReadLine racing the TUI loop is the same stdin race
    /// issue #82 was about.</summary>
    public static void DisableInteractivePrompts() => _isInteractive = false;
    public static bool IsOpen => _isOpen;

    public static string? Prompt(string message)
    {
        // Checked before the lock so a non-interactive run never waits behind another reader.
        if (!_isInteractive)
        {
            return null;
        }

        lock (StdinLock)
        {
            return WriteAndRead(message);
        }
    }

    /// <summary>A secret must not be readable over the shoulder or from the TUI's
    /// Recent-jobs log (issue #40) - no echo while it is being typed. Redirected stdin
    /// (a script, CI) needs no masking and cannot block, so only a real terminal gets
    /// the silent path.</summary>
    public static string? PromptSecret(string message)
    {
        if (!_isInteractive)
        {
            return null;
        }

        lock (StdinLock)
        {
            // Redirected input cannot be masked with ReadKey, so it is read as a plain line under
            // the same lock.
            if (Console.IsInputRedirected)
            {
                return WriteAndRead(message);
            }

            // Set inside the lock so it marks the prompt as open only while this reader owns
            // stdin.
            _isOpen = true;
            try
            {
                Console.Write(message);
                System.Text.StringBuilder key = new();
                while (true)
                {
                    // Intercepting keeps the typed character off the screen; only an asterisk is
                    // echoed for it.
                    ConsoleKeyInfo read = Console.ReadKey(intercept: true);
                    if (read.Key == ConsoleKey.Enter)
                    {
                        Console.WriteLine();
                        return key.ToString();
                    }

                    if (read.Key == ConsoleKey.Backspace)
                    {
                        // Backspace on an empty buffer does nothing, so the cursor never erases
                        // the prompt text.
                        if (key.Length > 0)
                        {
                            key.Length--;
                            // Back, space, back erases the last asterisk and leaves the cursor
                            // where it was.
                            Console.Write("\b \b");
                        }
                    }
                    else if (!char.IsControl(read.KeyChar))
                    {
                        key.Append(read.KeyChar);
                        Console.Write('*');
                    }
                }
            }
            finally
            {
                // Cleared even when ReadKey throws, so the notice thread is not left holding its
                // output back.
                _isOpen = false;
            }
        }
    }

    /// <summary>
    /// TUI-launcher variant (issue #63): takes the stdin lock only if it is already
    /// free, and reports "skipped" when it is not. The launcher calls this when a job
    /// finishes - blocking there would freeze the very screen the user navigates with.
    /// </summary>
    public static bool TryPrompt(string message, out string? line)
    {
        if (!_isInteractive)
        {
            line = null;
            return false;
        }

        bool taken = false;
        try
        {
            // A zero-timeout attempt: when another reader owns stdin, this returns at once instead
            // of blocking the caller.
            System.Threading.Monitor.TryEnter(StdinLock, ref taken);
            if (!taken)
            {
                line = null;
                return false;
            }

            line = WriteAndRead(message);
            return true;
        }
        finally
        {
            // Exits only when the lock was really taken; exiting a lock not held would throw.
            if (taken)
            {
                System.Threading.Monitor.Exit(StdinLock);
            }
        }
    }

    private static string? WriteAndRead(string message)
    {
        _isOpen = true;
        try
        {
            Console.Write(message);
            // Returns null at end of input, which callers see the same as a disabled prompt.
            return Console.ReadLine();
        }
        finally
        {
            _isOpen = false;
        }
    }
}
