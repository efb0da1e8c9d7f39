namespace Monitor.Service.Maintenance;

/// <summary>
/// Runs one backup and retention cycle a day at the configured local time.
/// </summary>
public sealed class BackupRetentionHostedService : BackgroundService
{
    private readonly BackupRetentionCoordinator _coordinator;
    private readonly BackupRetentionOptions _options;
    private readonly ILogger<BackupRetentionHostedService> _logger;

    public BackupRetentionHostedService(
        BackupRetentionCoordinator coordinator,
        BackupRetentionOptions options,
        ILogger<BackupRetentionHostedService> logger)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A cycle finishes after the run time, so the strict comparison in
            // GetDelayUntilNextRun schedules the next day, and a cycle never repeats on the same
            // day.
            while (true)
            {
                // The delay is worked out afresh each day, so daylight-saving changes move the run
                // with the wall clock.
                await Task.Delay(_options.GetDelayUntilNextRun(DateTimeOffset.Now, TimeZoneInfo.Local), stoppingToken);
                try
                {
                    // The time is read again after the delay, since the wake-up can come later
                    // than planned.
                    var result = await _coordinator.RunCycleAsync(DateTimeOffset.Now, stoppingToken);
                    _logger.LogInformation(
                        "Backup {BackupPath} made; {Deleted} history rows cleared.",
                        result.BackupResult.BackupPath,
                        result.HistoryClearResult.TotalDeleted);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed cycle is not retried that day; the loop waits for the next
                    // scheduled run.
                    _logger.LogError(exception, "Daily backup and retention failed.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
