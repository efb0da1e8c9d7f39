/*
 * Supplies an upper limit on device count, read asynchronously through a ValueTask.
 */
namespace Monitor.Application.Devices;

public interface IDeviceCapacityProvider
{
    ValueTask<int> GetMaxDevicesAsync(CancellationToken cancellationToken = default);
}
