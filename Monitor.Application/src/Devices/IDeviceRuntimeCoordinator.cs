/*
 * Runtime side of device changes: apply a current record against an optional previous one, remove
 * a device, or test its I/O.
 */
namespace Monitor.Application.Devices;

public interface IDeviceRuntimeCoordinator
{
    Task ApplyAsync(
        DeviceRecord? previous,
        DeviceRecord current,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(
        DeviceRecord device,
        CancellationToken cancellationToken = default);

    Task<DeviceIoTestResult> TestIoAsync(
        DeviceRecord device,
        CancellationToken cancellationToken = default);
}
