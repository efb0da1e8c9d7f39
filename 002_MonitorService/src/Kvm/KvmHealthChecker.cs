using Monitor.Core.Kvm;

namespace Monitor.Service.Kvm;

public sealed record KvmHealthCheckerOptions
{
    public KvmHealthCheckerOptions(int maxConcurrentChecks, int offlineFailureCount, int onlineSuccessCount,
        TimeSpan? checkInterval = null, TimeSpan? maxJitter = null)
    {
        // A streak of one check is the smallest allowed.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxConcurrentChecks, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(offlineFailureCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(onlineSuccessCount, 1);

        // Validation runs on the resolved values, so the 10-second and 250-millisecond defaults go
        // through the same checks.
        var interval = checkInterval ?? TimeSpan.FromSeconds(10);
        var jitter = maxJitter ?? TimeSpan.FromMilliseconds(250);

        // The interval must be strictly positive, but a zero jitter passes. nameof points the
        // error at the caller's parameter rather than the local.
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
