using System.Diagnostics;

namespace AiSrt.Helpers;

/// <summary>Small helper for running external tools (ffmpeg, yt-dlp) and reading their output.</summary>
public static class ProcessRunner
{
    /// <summary>
    /// Runs a process and returns standard output, standard error and the exit code. Both streams are drained
    /// CONCURRENTLY: a command can emit more than a pipe's buffer on either one, and reading them one at a time would
    /// stall until the reader reached the blocked stream — potentially behind the cancellation. If the wait is
    /// cancelled, the process is killed.
    /// </summary>
    public static async Task<(string Stdout, string Stderr, int ExitCode)> RunAsync(string fileName, string arguments, CancellationToken ct)
    {
        using Process process = new() { StartInfo = CreateStartInfo(fileName, arguments) };
        process.Start();

        using CancellationTokenRegistration _ = RegisterKill(process, ct);

        // Both reads start before the wait so neither pipe can fill and block the child while the
        // other is being drained.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(ct);
        // On cancellation this throws OperationCanceledException after the registered kill fires;
        // the read tasks are then abandoned, not awaited.
        await process.WaitForExitAsync(ct);

        // Awaited after exit so output flushed just before the process ended is still captured in
        // full.
        string stdout = await stdoutTask;
        string stderr = await stderrTask;
        return (stdout, stderr, process.ExitCode);
    }

    /// <summary>
    /// Runs a process, relaying its output line by line to the console and — when <paramref name="onLine"/> is given —
    /// to that callback. Used for long-running commands where the user must see progress. If the wait is cancelled,
    /// the process is killed.
    /// </summary>
    public static async Task<int> RunWithLiveOutputAsync(string fileName, string arguments, CancellationToken ct, Action<string>? onLine = null)
    {
        using Process process = new() { StartInfo = CreateStartInfo(fileName, arguments) };

        // Handlers must be attached before Start and BeginOutputReadLine, or early lines could be
        // missed.
        process.OutputDataReceived += (_, e) =>
        {
            // Blank lines are dropped, so onLine never sees an empty string; a null Data marks end
            // of stream.
            if (!string.IsNullOrEmpty(e.Data))
            {
                Console.WriteLine(e.Data);
                // Called from both stream handlers, possibly on different threads at once, so
                // onLine must tolerate concurrent calls.
                onLine?.Invoke(e.Data);
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Console.Error.WriteLine(e.Data);
                onLine?.Invoke(e.Data);
            }
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using CancellationTokenRegistration _ = RegisterKill(process, ct);

        await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }

    /// <summary>
    /// UTF-8 is forced on both streams so non-ASCII subtitle text and titles are not decoded with
    /// the console's code page.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string fileName, string arguments) => new()
    {
        FileName = fileName,
        Arguments = arguments,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        StandardOutputEncoding = System.Text.Encoding.UTF8,
        StandardErrorEncoding = System.Text.Encoding.UTF8
    };

    /// <summary>
    /// The registration is disposed when the run method returns, so a later cancellation never
    /// touches a disposed Process.
    /// </summary>
    private static CancellationTokenRegistration RegisterKill(Process process, CancellationToken ct) =>
        ct.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    // Kills the child tree too: killing yt-dlp alone orphans its ffmpeg step.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Process already exited or refused the kill - nothing left to do.
            }
        });
}
