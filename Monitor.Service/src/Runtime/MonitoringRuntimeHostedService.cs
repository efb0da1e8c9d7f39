/*
 * Drives the monitoring runtime on a fixed timer for the host's lifetime. On each tick it checks
 * the licence, and if the business is enabled it asks the runtime to refresh with the current
 * local time. A failed refresh is logged and tried again on the next tick, and shutdown ends the
 * loop without an error.
 */
using Monitor.Application.Licensing;

namespace Monitor.Service.Runtime;

/// <summary>
/// Refreshes the runtime every RefreshInterval, but only while the licence enables the business.
/// </summary>
public sealed class MonitoringRuntimeHostedService : BackgroundService
{
    private readonly MonitoringRuntime _runtime;
    private readonly ILicenseRuntimeService _license;
    private readonly MonitoringRuntimeHostedServiceOptions _options;
    private readonly ILogger<MonitoringRuntimeHostedService> _logger;

    public MonitoringRuntimeHostedService(
        MonitoringRuntime runtime,
        ILicenseRuntimeService license,
        MonitoringRuntimeHostedServiceOptions options,
        ILogger<MonitoringRuntimeHostedService> logger)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer's first tick comes one interval after start, so no refresh runs at
        // start-up. Refreshes never overlap, because the loop awaits each one before it waits for
        // the next tick.
        using var timer = new PeriodicTimer(_options.RefreshInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // The licence is read on every tick, so enabling it takes effect at the next tick
                // without a restart.
                if (!_license.IsBusinessEnabled)
                {
                    continue;
                }

                try
                {
                    await _runtime.RefreshAsync(DateTimeOffset.Now, stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // One failed refresh (a locked database, a device removed meanwhile) must not
                    // end monitoring; the next tick tries again.
                    _logger.LogError(exception, "Monitoring refresh failed.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
