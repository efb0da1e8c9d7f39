using Monitor.Application.Devices;
using Monitor.Application.Licensing;

namespace Monitor.Service.Licensing;

/// <summary>
/// Without a valid licence no device may be added.
/// </summary>
public sealed class RuntimeLicenseDeviceCapacityProvider : IDeviceCapacityProvider
{
    private readonly ILicenseRuntimeService _license;

    public RuntimeLicenseDeviceCapacityProvider(ILicenseRuntimeService license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public ValueTask<int> GetMaxDevicesAsync(CancellationToken cancellationToken = default)
    {
        var status = _license.Current;
        // Reads the cached status without awaiting. An invalid licence yields a capacity of 0.
        return ValueTask.FromResult(status.IsValid ? status.MaxDevices : 0);
    }
}
