using Monitor.Infrastructure.Database;
using Monitor.Service.Licensing;

namespace Monitor.Service.Devices;

/// <summary>
/// Runs to completion at start, before the licence and the runtime need the database, and hands
/// the configured devices to monitoring when the licence already allows it.
/// </summary>
public sealed class DeviceConfigurationHostedService : IHostedService
{
    private readonly DatabaseInitializer _database;
    private readonly LicenseLifecycleCoordinator _license;

    public DeviceConfigurationHostedService(DatabaseInitializer database, LicenseLifecycleCoordinator license)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _database.InitializeAsync(cancellationToken);
        await _license.ApplyMonitoringAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
