using System.Runtime.Versioning;
using Monitor.ConsoleGuard;

namespace Monitor.Tests.Guard;

// The stand-in console is a POSIX shell script.
[UnsupportedOSPlatform("windows")]
public sealed class ConsoleGuardianTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("guard-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task RestartsAnExitedConsoleAfterTheDelaysInOrder()
    {
        var (starts, guardian) = await RunUntilFourStartsAsync(stableRunThreshold: TimeSpan.FromMinutes(5));

        var gaps = starts.Zip(starts.Skip(1), (a, b) => b - a).ToArray();
        // Only lower bounds: a loaded machine may take long to start the stand-in, never less.
        Assert.True(gaps[0] >= 100 && gaps[1] >= 600 && gaps[2] >= 600, string.Join(", ", gaps));
        Assert.True(guardian.RestartCount >= 3);
    }

    [Fact]
    public async Task StableRunStartsTheCountOver()
    {
        var (_, guardian) = await RunUntilFourStartsAsync(stableRunThreshold: TimeSpan.Zero);

        // Every run counts as stable, so each restart starts over from the first delay.
        Assert.Equal(1, guardian.RestartCount);
    }

    [Fact]
    public async Task FailedStartIsRetriedLikeAnExit()
    {
        // Without the execute bit, as a console path given by hand may be.
        var script = Path.Combine(_directory, "console.sh");
        File.WriteAllText(script, "#!/bin/sh\n");
        var guardian = new ConsoleGuardian(new ConsoleGuardianOptions(script, [TimeSpan.FromMilliseconds(50)], TimeSpan.FromMinutes(5)));

        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var run = guardian.RunAsync(cancellation.Token);
        while (guardian.RestartCount < 2 && !run.IsCompleted)
        {
            await Task.Delay(20);
        }

        cancellation.Cancel();
        await run;
        Assert.True(guardian.RestartCount >= 2);
    }

    // The stand-in console logs each start time (ms) and exits at once.
    private async Task<(long[] Starts, ConsoleGuardian Guardian)> RunUntilFourStartsAsync(TimeSpan stableRunThreshold)
    {
        var log = Path.Combine(_directory, "starts.log");
        var script = Path.Combine(_directory, "console.sh");
        File.WriteAllText(script, $"#!/bin/sh\necho $(($(date +%s%N) / 1000000)) >> '{log}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var guardian = new ConsoleGuardian(new ConsoleGuardianOptions(
            script, [TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(600)], stableRunThreshold));

        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var run = guardian.RunAsync(cancellation.Token);
        while (!cancellation.IsCancellationRequested && (!File.Exists(log) || File.ReadAllLines(log).Length < 4))
        {
            await Task.Delay(20);
        }

        cancellation.Cancel();
        await run;
        return (File.ReadAllLines(log).Take(4).Select(long.Parse).ToArray(), guardian);
    }
}
