using Monitor.Application.Devices;
using Monitor.Application.Licensing;

namespace Monitor.Service.Licensing;

/// <summary>
/// Checks and imports the licence and starts or stops monitoring of the configured devices to
/// match it.
/// </summary>
public sealed class LicenseLifecycleCoordinator : ILicenseLifecycleService
{
    private readonly ILicenseRuntimeService _license;
    private readonly IDeviceRepository _devices;
    private readonly IDeviceRuntimeCoordinator _runtime;

    public LicenseLifecycleCoordinator(
        ILicenseRuntimeService license,
        IDeviceRepository devices,
        IDeviceRuntimeCoordinator runtime)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public RuntimeLicenseStatus Current => _license.Current;

    public async Task<RuntimeLicenseImportResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default)
    {
        var result = await _license.ImportAsync(content, cancellationToken);
        await ApplyMonitoringAsync(cancellationToken);
        return result;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _license.InitializeAsync(cancellationToken);
        await ApplyMonitoringAsync(cancellationToken);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var wasEnabled = _license.IsBusinessEnabled;
        await _license.RefreshAsync(cancellationToken);
        if (_license.IsBusinessEnabled != wasEnabled)
        {
            await ApplyMonitoringAsync(cancellationToken);
        }
    }

    /// <summary>
    /// The runtime coordinator checks the licence itself, so one pass over the devices starts
    /// monitoring under a valid licence and stops it otherwise; a running device is left as it is.
    /// </summary>
    public async Task ApplyMonitoringAsync(CancellationToken cancellationToken = default)
    {
        foreach (var device in await _devices.ListAsync(false, cancellationToken))
        {
            await _runtime.ApplyAsync(null, device, cancellationToken);
        }
    }
}
