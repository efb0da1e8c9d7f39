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
                int exitCode;
                using (var process = Process.Start(new ProcessStartInfo(_options.ConsoleExecutablePath) { UseShellExecute = false })
                    ?? throw new InvalidOperationException($"Could not start {_options.ConsoleExecutablePath}."))
                {
                    // Cancelling stops the guarding only: the operator's open console is left running.
                    await process.WaitForExitAsync(cancellationToken);
                    exitCode = process.ExitCode;
                }

                if (Stopwatch.GetElapsedTime(startedAt) >= _options.StableRunThreshold)
                {
                    RestartCount = 0;
                }

                var delay = _options.RestartDelays[Math.Min(RestartCount, _options.RestartDelays.Count - 1)];
                RestartCount++;
                Console.WriteLine($"Console exited with code {exitCode}; restart {RestartCount} in {delay.TotalSeconds:0.###} s.");
                await Task.Delay(delay, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
