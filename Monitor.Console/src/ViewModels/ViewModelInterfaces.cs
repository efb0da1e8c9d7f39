using Monitor.Application.Devices;
using Monitor.Application.History;

namespace Monitor.Console.ViewModels;

/// <summary>
/// Administrator only; each write returns the device as the service stored it.
/// </summary>
public interface IDeviceManagementClient
{
    ValueTask<IReadOnlyList<DeviceRecord>> ListAsync(CancellationToken cancellationToken);
    ValueTask<DeviceRecord> CreateAsync(DeviceDefinition definition, CancellationToken cancellationToken);
    ValueTask<DeviceRecord> UpdateAsync(long id, DeviceDefinition definition, CancellationToken cancellationToken);
    ValueTask<DeviceRecord> SetEnabledAsync(long id, bool enabled, CancellationToken cancellationToken);
    ValueTask<DeviceDeleteResult> DeleteAsync(long id, CancellationToken cancellationToken);
    ValueTask<DeviceIoTestResult> TestIoAsync(long id, CancellationToken cancellationToken);
    ValueTask<DeviceImportReport> ImportCsvAsync(string fileName, byte[] content, CancellationToken cancellationToken);
}

/// <summary>
/// Query is open to operators; export and clear are administrator only.
/// </summary>
public interface IHistoryClient
{
    ValueTask<IReadOnlyList<HistoryRecord>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken);
    ValueTask<byte[]> ExportCsvAsync(HistoryQuery query, CancellationToken cancellationToken);
    ValueTask<HistoryClearResult> ClearAsync(HistoryClearRequest request, CancellationToken cancellationToken);
}

public interface IHistoryCsvFileDialog
{
    /// <summary>False when the operator cancels.</summary>
    ValueTask<bool> SaveAsync(string suggestedFileName, byte[] content, CancellationToken cancellationToken);
}

public interface IHistoryClearConfirmation
{
    bool Confirm(HistoryClearRequest request);
}
