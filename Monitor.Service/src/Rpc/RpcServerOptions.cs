namespace Monitor.Service.Rpc;

/// <summary>Bounded local RPC listener options.</summary>
public sealed record RpcServerOptions
{
    /// <summary>Default read frame limit for ordinary commands.</summary>
    public const int DefaultMaxFrameBytes = 1024 * 1024;

    /// <summary>
    /// Initialises the server-side request frame limit and finite exact replay
    /// cache.
    /// </summary>
    /// <param name="maxFrameBytes">
    /// Maximum complete request payload accepted from a named-pipe client.
    /// Must be at least 1 KiB.
    /// </param>
    /// <param name="requestCacheCapacity">
    /// Maximum completed request outcomes retained until TTL erasure.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A supplied option is below its public lower bound.
    /// </exception>
    public RpcServerOptions(
        int maxFrameBytes = DefaultMaxFrameBytes,
        int requestCacheCapacity = 4096)
    {
        // Values under 1024 bytes throw here, so MaxFrameBytes always holds at least 1 KiB; the
        // default allows 1,048,576 bytes.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFrameBytes, 1024);

        // A zero capacity throws, so the replay cache can always keep at least one completed
        // outcome.
        ArgumentOutOfRangeException.ThrowIfLessThan(requestCacheCapacity, 1);
        // Both properties are get-only and set after validation, so an instance never holds
        // out-of-range values.
        MaxFrameBytes = maxFrameBytes;
        RequestCacheCapacity = requestCacheCapacity;
    }

    /// <summary>Maximum complete request payload accepted from a named-pipe client.</summary>
    public int MaxFrameBytes { get; }

    /// <summary>Maximum completed request outcomes retained until TTL erasure.</summary>
    public int RequestCacheCapacity { get; }
}
