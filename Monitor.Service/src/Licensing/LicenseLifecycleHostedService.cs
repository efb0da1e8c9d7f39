namespace Monitor.Service.Licensing;

/// <summary>
/// Checks the licence at start and every five minutes after, so expiry or a changed machine stops
/// monitoring without a restart.
/// </summary>
public sealed class LicenseLifecycleHostedService : BackgroundService
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);
    private readonly LicenseLifecycleCoordinator _license;
    private readonly ILogger<LicenseLifecycleHostedService> _logger;

    public LicenseLifecycleHostedService(LicenseLifecycleCoordinator license, ILogger<LicenseLifecycleHostedService> logger)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timer is created before InitializeAsync, so its first tick counts from service
        // start, not from the end of initialization.
        using var timer = new PeriodicTimer(RecheckInterval);
        try
        {
            // Only cancellation is caught around initialization; any other initialization error
            // ends this service.
            await _license.InitializeAsync(stoppingToken);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    await _license.RefreshAsync(stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(exception, "Licence recheck failed.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
