/*
 * Runs a background health probe for each KVM target and keeps the latest debounced result where
 * callers can read it by device code. The options record checks its counts and fills in default
 * timings. The checker keeps one Check per device code, each with its own cancellation source,
 * state engine and loop started by AddOrReplaceAsync. A shared semaphore caps how many probes run
 * at once across all loops. Removal cancels a loop and waits for it to end before disposing its
 * token source, and DisposeAsync removes every device still registered.
 */
using Monitor.Core.Kvm;

namespace Monitor.Service.Kvm;

public sealed record KvmHealthCheckerOptions
{
    public KvmHealthCheckerOptions(int maxConcurrentChecks, int offlineFailureCount, int onlineSuccessCount,
        TimeSpan? checkInterval = null, TimeSpan? maxJitter = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxConcurrentChecks, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(offlineFailureCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(onlineSuccessCount, 1);

        // A null interval becomes 10 seconds and a null jitter becomes 250 ms.
        var interval = checkInterval ?? TimeSpan.FromSeconds(10);
        var jitter = maxJitter ?? TimeSpan.FromMilliseconds(250);

        // The interval must be above zero, but jitter may be zero, which gives every loop the same
        // fixed delay.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(interval, TimeSpan.Zero, nameof(checkInterval));
        ArgumentOutOfRangeException.ThrowIfLessThan(jitter, TimeSpan.Zero, nameof(maxJitter));

        MaxConcurrentChecks = maxConcurrentChecks;
        OfflineFailureCount = offlineFailureCount;
        OnlineSuccessCount = onlineSuccessCount;
        CheckInterval = interval;
        MaxJitter = jitter;
    }

    public int MaxConcurrentChecks { get; }

    public int OfflineFailureCount { get; }

    public int OnlineSuccessCount { get; }

    public TimeSpan CheckInterval { get; }

    public TimeSpan MaxJitter { get; }
}

public sealed record KvmHealthSnapshot(
    KvmTarget Target,
    KvmHealthStatus Status,
    int ConsecutiveFailures,
    int ConsecutiveSuccesses,
    DateTimeOffset? LastCheckedAt,
    System.Net.HttpStatusCode? LastHttpStatusCode,
    KvmProbeFailure LastFailure,
    string? LastError);

/// <summary>
/// Probes each live device's KVM endpoint on its own loop; the loops share a limit on concurrent
/// probes and are stopped when the container disposes the checker with the host.
/// </summary>
public sealed class KvmHealthChecker : IAsyncDisposable
{
    private readonly IKvmHealthProbe _probe;
    private readonly KvmHealthCheckerOptions _options;
    private readonly SemaphoreSlim _concurrency;
    /// <summary>
    /// Device codes that differ only in letter case map to the same check.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Check> _checks =
        new(StringComparer.OrdinalIgnoreCase);

    public KvmHealthChecker(IKvmHealthProbe probe, KvmHealthCheckerOptions options)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _concurrency = new SemaphoreSlim(options.MaxConcurrentChecks);
    }

    /// <summary>
    /// Returns null for a device that was never added or has been removed.
    /// </summary>
    public KvmHealthSnapshot? GetSnapshot(string deviceCode) =>
        _checks.TryGetValue(deviceCode, out var check) ? check.Snapshot : null;

    /// <summary>
    /// An unchanged target keeps its running check and debounced status.
    /// </summary>
    public async Task AddOrReplaceAsync(KvmTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // When the target compares equal, the running loop and its engine counts are kept, so the
        // status is not reset to Starting.
        if (_checks.TryGetValue(target.DeviceCode, out var current) && current.Snapshot.Target == target)
        {
            return;
        }

        // The old loop is stopped and awaited first, so its last probe cannot overwrite the
        // snapshot of the new check.
        await RemoveAsync(target.DeviceCode);
        var check = new Check(target, new KvmHealthStateEngine(_options.OfflineFailureCount, _options.OnlineSuccessCount));
        _checks[target.DeviceCode] = check;
        check.Loop = Task.Run(() => RunAsync(check, check.Stopping.Token));
    }

    public async Task RemoveAsync(string deviceCode)
    {
        if (!_checks.TryRemove(deviceCode, out var check))
        {
            return;
        }

        // The loop must finish before the token source is disposed, since the loop still reads
        // that token.
        check.Stopping.Cancel();
        await check.Loop;
        check.Stopping.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Keys returns a copy, so removing entries inside this loop does not disturb the
        // enumeration.
        foreach (var deviceCode in _checks.Keys)
        {
            await RemoveAsync(deviceCode);
        }
    }

    private async Task RunAsync(Check check, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // If cancellation comes while waiting, the method throws before entering the try,
                // so no slot is released that was never taken.
                await _concurrency.WaitAsync(cancellationToken);
                try
                {
                    await ProbeAsync(check, cancellationToken);
                }
                finally
                {
                    _concurrency.Release();
                }

                // The jitter keeps targets added together from probing in lock step.
                await Task.Delay(_options.CheckInterval + _options.MaxJitter * Random.Shared.NextDouble(), cancellationToken);
            }
        }
        // Whatever a stopped probe throws ends the loop quietly, so removal never fails.
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task ProbeAsync(Check check, CancellationToken cancellationToken)
    {
        KvmProbeResult result;
        string? error = null;
        try
        {
            result = await _probe.ProbeAsync(check.Snapshot.Target.Endpoint, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            result = KvmProbeResult.Unreachable(KvmProbeFailure.Unexpected);
            error = exception.Message;
        }

        // The engine turns the raw outcome into the debounced status and the counts of consecutive
        // failures and successes.
        var state = check.Engine.ApplyProbe(result.Outcome);
        // Only this check's own loop writes the snapshot, and it replaces the whole record, so
        // readers never see fields from two different probes.
        check.Snapshot = new KvmHealthSnapshot(
            check.Snapshot.Target,
            state.Status,
            state.ConsecutiveFailures,
            state.ConsecutiveSuccesses,
            DateTimeOffset.Now,
            result.StatusCode,
            result.Failure,
            error);
    }

    private sealed class Check(KvmTarget target, KvmHealthStateEngine engine)
    {
        public KvmHealthStateEngine Engine { get; } = engine;

        public CancellationTokenSource Stopping { get; } = new();

        public Task Loop { get; set; } = Task.CompletedTask;

        /// <summary>
        /// Volatile lets GetSnapshot on other threads see the newest record. It starts as Starting
        /// with zero counts and no check time.
        /// </summary>
        public volatile KvmHealthSnapshot Snapshot =
            new(target, KvmHealthStatus.Starting, 0, 0, null, null, KvmProbeFailure.None, null);
    }
}
