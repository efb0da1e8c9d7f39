/*
 * Implements the device management client for the case where the service cannot be used. Listing
 * reports no devices, so views can still load. Every create, update, enable, delete, I/O test and
 * import call instead returns a faulted ValueTask holding an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Monitor.Application.Devices;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

internal sealed class UnavailableDeviceManagementClient : IDeviceManagementClient
{
    /// <summary>
    /// Completes successfully with an empty list, so callers see zero devices rather than an error.
    /// </summary>
    public ValueTask<IReadOnlyList<DeviceRecord>> ListAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult<IReadOnlyList<DeviceRecord>>([]);
    /// <summary>
    /// The exception is stored in the ValueTask instead of being thrown, so it only surfaces when
    /// the caller awaits the result.
    /// </summary>
    public ValueTask<DeviceRecord> CreateAsync(DeviceDefinition definition, CancellationToken cancellationToken) =>
        ValueTask.FromException<DeviceRecord>(Unavailable());
    public ValueTask<DeviceRecord> UpdateAsync(long id, DeviceDefinition definition, CancellationToken cancellationToken) =>
        ValueTask.FromException<DeviceRecord>(Unavailable());
    public ValueTask<DeviceRecord> SetEnabledAsync(long id, bool enabled, CancellationToken cancellationToken) =>
        ValueTask.FromException<DeviceRecord>(Unavailable());
    public ValueTask<DeviceDeleteResult> DeleteAsync(long id, CancellationToken cancellationToken) =>
        ValueTask.FromException<DeviceDeleteResult>(Unavailable());
    public ValueTask<DeviceIoTestResult> TestIoAsync(long id, CancellationToken cancellationToken) =>
        ValueTask.FromException<DeviceIoTestResult>(Unavailable());
    public ValueTask<DeviceImportReport> ImportCsvAsync(string fileName, byte[] content, CancellationToken cancellationToken) =>
        ValueTask.FromException<DeviceImportReport>(Unavailable());

    /// <summary>
    /// Builds a new exception for each call, so no two faulted tasks share an instance.
    /// </summary>
    private static InvalidOperationException Unavailable() =>
        new("Device management service is unavailable.");
}
