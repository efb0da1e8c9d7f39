/*
 * Keeps the device management list sorted by device code and tracks which device is selected,
 * wrapping records in list items. Every change, whether full replacement, upsert, delete or
 * import, builds a new item array from device records and then resolves the selection again by id.
 * Import results are also kept for display as the report, per-row items and a summary line.
 */
using Monitor.Application.Devices;

namespace Monitor.Console;

/// <summary>
/// Navigation state for device management. Editing is intentionally outside this type: the
/// operator may inspect a device while not authorized to mutate anything.
/// </summary>
public sealed class DeviceManagementState
{
    private IReadOnlyList<DeviceManagementItem> _items = Array.Empty<DeviceManagementItem>();
    private IReadOnlyList<DeviceImportRowItem> _importRows = Array.Empty<DeviceImportRowItem>();

    public DeviceManagementState(IEnumerable<DeviceRecord> devices) => Replace(devices);

    public IReadOnlyList<DeviceManagementItem> Items => _items;
    public DeviceManagementItem? SelectedDevice { get; private set; }
    public bool IsEmpty => _items.Count == 0;
    public DeviceImportReport? LastImportReport { get; private set; }
    public IReadOnlyList<DeviceImportRowItem> ImportRows => _importRows;
    /// <summary>
    /// Empty until ApplyImport has run; otherwise lists the total, succeeded, failed and skipped
    /// row counts plus the report's encoding name.
    /// </summary>
    public string ImportSummary => LastImportReport is null
        ? string.Empty
        : $"共{LastImportReport.TotalRows}行 · 成功{LastImportReport.Succeeded} · 失败{LastImportReport.Failed} · 跳过{LastImportReport.Skipped} · {LastImportReport.EncodingName}";

    /// <summary>Allowed analog ranges are product constants, not values hard-coded in screens.</summary>
    public static IReadOnlyList<double> AiRangeOptions { get; } = [10, 20, 30];
    public static IReadOnlyList<int> ChannelOptions { get; } = [1, 2, 3, 4];

    public void Replace(IEnumerable<DeviceRecord> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        long? selectedId = SelectedDevice?.Id;
        _items = Sort(devices);
        // The selection survives only if a device with the same id is in the new list; otherwise
        // it is cleared.
        SelectedDevice = selectedId is null ? null : _items.FirstOrDefault(item => item.Id == selectedId.Value);
    }

    /// <summary>
    /// Throws KeyNotFoundException rather than clearing the selection when the id is unknown.
    /// </summary>
    public void Select(long deviceId) =>
        SelectedDevice = _items.FirstOrDefault(item => item.Id == deviceId)
            ?? throw new KeyNotFoundException($"Device {deviceId} was not found.");

    public void ClearSelection() => SelectedDevice = null;

    public void Upsert(DeviceRecord device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Drops every item with the same id before appending, so the following Single finds
        // exactly one match and selects the new record.
        IEnumerable<DeviceRecord> retained = _items
            .Where(item => item.Id != device.Id)
            .Select(item => item.Device);
        _items = Sort(retained.Append(device));
        SelectedDevice = _items.Single(item => item.Id == device.Id);
    }

    public void ApplyDelete(DeviceDeleteResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (result.Outcome == DeviceDeleteOutcome.PhysicallyDeleted)
        {
            _items = _items.Where(item => item.Id != result.Device.Id).ToArray();
            if (SelectedDevice?.Id == result.Device.Id)
            {
                SelectedDevice = null;
            }
        }
        else
        {
            // For any other outcome the returned record replaces the old entry and becomes
            // selected.
            Upsert(result.Device);
        }
    }

    public void ApplyImport(DeviceImportReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        LastImportReport = report;
        _importRows = report.Rows.Select(row => new DeviceImportRowItem(row)).ToArray();

        // Only succeeded rows with a non-null device are added to the current devices, and Replace
        // carries the selection over by id.
        IEnumerable<DeviceRecord> imported = report.Rows
            .Where(row => row.Outcome == DeviceImportRowOutcome.Succeeded)
            .Select(row => row.Device)
            .OfType<DeviceRecord>();
        Replace(_items.Select(item => item.Device).Concat(imported));
    }

    /// <summary>
    /// OrderBy is stable, so devices whose codes are equal ignoring case keep their input order.
    /// </summary>
    private static DeviceManagementItem[] Sort(IEnumerable<DeviceRecord> devices) =>
        devices
            .OrderBy(device => device.DeviceCode, StringComparer.OrdinalIgnoreCase)
            .Select(device => new DeviceManagementItem(device))
            .ToArray();
}
