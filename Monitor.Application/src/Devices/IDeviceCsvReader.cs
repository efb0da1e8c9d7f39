/*
 * Parses a device CSV stream into a DeviceCsvDocument, asynchronously and with cancellation.
 */
namespace Monitor.Application.Devices;

public interface IDeviceCsvReader
{
    Task<DeviceCsvDocument> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken = default);
}
