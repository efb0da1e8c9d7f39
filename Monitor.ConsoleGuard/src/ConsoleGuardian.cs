using System.ComponentModel;
using System.Diagnostics;

namespace Monitor.ConsoleGuard;

public sealed class ConsoleGuardian
{
    private readonly ConsoleGuardianOptions _options;

    public ConsoleGuardian(ConsoleGuardianOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>Restarts since the last stable run; it picks the next delay.</summary>
    public int RestartCount { get; private set; }

    /// <summary>Keeps the console running until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                var startedAt = Stopwatch.GetTimestamp();
                string outcome;
                try
                {
                    using var process = Process.Start(new ProcessStartInfo(_options.ConsoleExecutablePath) { UseShellExecute = false })
                        ?? throw new InvalidOperationException($"Could not start {_options.ConsoleExecutablePath}.");
                    // Cancelling stops the guarding only: the operator's open console is left running.
                    await process.WaitForExitAsync(cancellationToken);
                    outcome = $"Console exited with code {process.ExitCode}";
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    // A removed or non-executable console file is retried like an exit, so the console
                    // is guarded again as soon as the file is put right.
                    outcome = $"Console could not start ({exception.Message})";
                }

                if (Stopwatch.GetElapsedTime(startedAt) >= _options.StableRunThreshold)
                {
                    RestartCount = 0;
                }

                var delay = _options.RestartDelays[Math.Min(RestartCount, _options.RestartDelays.Count - 1)];
                RestartCount++;
                Console.WriteLine($"{outcome}; restart {RestartCount} in {delay.TotalSeconds:0.###} s.");
                await Task.Delay(delay, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
