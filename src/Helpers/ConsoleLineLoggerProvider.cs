using Microsoft.Extensions.Logging;

namespace AiSrt.Helpers;

/// <summary>
/// Console logger that writes each entry as a single line, prefixed with a colored level tag for
/// warnings, errors and debug output (uncolored when the output is redirected). ILogger.Log calls
/// are serialized and never interleave midway.
/// </summary>
public sealed class ConsoleLineLoggerProvider(LogLevel minimumLevel) : ILoggerProvider
{
    /// <summary>
    /// The lock is static, so every logger from every provider shares it, and a colored tag and its
    /// message never split across threads.
    /// </summary>
    private static readonly object WriteLock = new();
    /// <summary>
    /// categoryName is ignored; every category gets the same level filter and format.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new ConsoleLineLogger(minimumLevel);
    public void Dispose()
    {
    }

    private sealed class ConsoleLineLogger(LogLevel minimumLevel) : ILogger
    {
        public IDisposable? BeginScope<TScopeState>(TScopeState state) where TScopeState : notnull => null;

        /// <summary>
        /// LogLevel.None ranks above every level, so without this exclusion a None entry would pass
        /// a None minimum.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => (int)logLevel >= (int)minimumLevel
                                                    && logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var message = formatter(state, exception);
            // The exception is appended on a new line using "\r\n" on every platform.
            if (exception is not null)
                message = $"{message}\r\n{exception}";

            // Information gets no prefix and prints bare.
            var (prefix, color) = logLevel switch
            {
                LogLevel.Warning => ("warn: ", ConsoleColor.Yellow),
                LogLevel.Error or LogLevel.Critical => ("error: ", ConsoleColor.Red),
                LogLevel.Debug or LogLevel.Trace => ("debug: ", ConsoleColor.DarkGray),
                _ => (string.Empty, ConsoleColor.Gray)
            };

            lock (WriteLock)
            {
                // When output is redirected, no color is set, so a file or pipe receives only the
                // plain text.
                if (prefix.Length > 0 && !Console.IsOutputRedirected)
                {
                    var previous = Console.ForegroundColor;
                    Console.ForegroundColor = color;
                    Console.Write(prefix);
                    // The color is restored before the message, so only the tag is colored.
                    Console.ForegroundColor = previous;
                    Console.WriteLine(message);
                }
                else
                {
                    // No prefix, or the destination is a file/pipe: keep the plain uncolored line.
                    Console.WriteLine(prefix + message);
                }
            }
        }
    }
}
