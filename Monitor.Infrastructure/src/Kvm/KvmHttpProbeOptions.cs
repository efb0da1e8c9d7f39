namespace Monitor.Infrastructure.Kvm;

/// <summary>
/// Configures a single bounded HTTP observation.
/// </summary>
public sealed record KvmHttpProbeOptions
{
    /// <summary>
    /// Default response retention limit.
    /// </summary>
    public const int DefaultMaxResponseBytes = 64 * 1024;

    /// <param name="requestTimeout">Maximum time allowed for the complete request.</param>
    /// <param name="readyMarkers">Fixed HTTP status-line values that mean the guest service is ready.</param>
    /// <param name="maxResponseBytes">Maximum response bytes retained while parsing.</param>
    public KvmHttpProbeOptions(
        TimeSpan requestTimeout,
        IReadOnlyCollection<string> readyMarkers,
        int maxResponseBytes = DefaultMaxResponseBytes)
    {
        // Zero, negative, and Timeout.InfiniteTimeSpan (-1 ms) are all rejected.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(requestTimeout, TimeSpan.Zero, nameof(requestTimeout));
        ArgumentNullException.ThrowIfNull(readyMarkers, nameof(readyMarkers));
        // Null, empty or whitespace-only markers are rejected too.
        if (readyMarkers.Count == 0 || readyMarkers.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("At least one non-empty ready marker is required.", nameof(readyMarkers));
        }

        // Anything under 1024 bytes is refused. The default is 64 * 1024 = 65536 bytes.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxResponseBytes, 1024, nameof(maxResponseBytes));
        RequestTimeout = requestTimeout;
        // Copy the markers so later changes to the caller's collection cannot alter a validated
        // instance, and so they can be exposed as an indexed read-only list.
        ReadyMarkers = readyMarkers.ToArray();
        MaxResponseBytes = maxResponseBytes;
    }

    /// <summary>
    /// Maximum time allowed for the complete request.
    /// </summary>
    public TimeSpan RequestTimeout { get; }

    /// <summary>
    /// Fixed HTTP status-line values that mean the guest service is ready.
    /// </summary>
    public IReadOnlyList<string> ReadyMarkers { get; }

    /// <summary>
    /// Maximum response bytes retained while parsing.
    /// </summary>
    public int MaxResponseBytes { get; }
}
