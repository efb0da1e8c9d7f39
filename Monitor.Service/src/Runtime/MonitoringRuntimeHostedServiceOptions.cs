/*
 * Holds an immutable refresh interval, rejecting zero or negative spans at construction with an
 * ArgumentOutOfRangeException.
 */
namespace Monitor.Service.Runtime;

public sealed record MonitoringRuntimeHostedServiceOptions
{
    public MonitoringRuntimeHostedServiceOptions(TimeSpan refreshInterval)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(refreshInterval, TimeSpan.Zero);

        RefreshInterval = refreshInterval;
    }

    public TimeSpan RefreshInterval { get; }
}
