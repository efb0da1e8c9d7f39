/*
 * Holds a dashboard's device snapshot and derives from it the statistics, the filtered and sorted
 * list for one screen, and the current selection. The constructor and ReplaceDevices swap in a new
 * array and call Rebuild, which recounts the statistics and then rebuilds the visible list. Each
 * filter or sort setter changes one criterion and rebuilds only the visible list. Filters and sort
 * survive a refresh, while the selection is looked up again by device number in the new snapshot.
 */
using Monitor.Console.ViewModels;

namespace Monitor.Console;

public enum DashboardCategory
{
    All,
    Producing,
    Standby,
    Fault,
    PowerOff,
    IoOffline,
    SignalInvalid,
    Unknown
}

public enum DashboardSort
{
    DeviceNumber,
    DeviceNumberDescending,
    StateThenDeviceNumber,
    LineThenDeviceNumber
}

/// <summary>
/// Dashboard state owns filtering, sorting and selection. Snapshot refresh creates a replacement
/// device list; selection is preserved by device number but filters are never mutated.
/// </summary>
public sealed class DashboardState
{
    /// <summary>
    /// Caps VisibleDevices; extra matches are still counted in TotalMatchingDevices and show up
    /// through OverflowCount, e.g. 73 matches show 50 with an overflow of 23.
    /// </summary>
    public const int MaximumDevicesPerScreen = 50;

    private IReadOnlyList<DashboardDevice> _devices;

    public DashboardState(IEnumerable<DashboardDevice> devices, DateTimeOffset lastRefreshedAt)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Copied into a new array so later changes to the caller's sequence don't alter the
        // snapshot.
        _devices = devices.ToArray();
        LastRefreshedAt = lastRefreshedAt;
        Rebuild();
    }

    public IReadOnlyList<DashboardDevice> Devices => _devices;
    public IReadOnlyList<DashboardDevice> VisibleDevices { get; private set; } = Array.Empty<DashboardDevice>();
    public DashboardStatistics Statistics { get; private set; } = new(0, 0, 0, 0, 0, 0);
    public DashboardCategory CategoryFilter { get; private set; }
    public string? WorkshopFilter { get; private set; }
    public string? LineFilter { get; private set; }
    public string SearchText { get; private set; } = string.Empty;
    public DashboardSort Sort { get; private set; }
    public DateTimeOffset LastRefreshedAt { get; private set; }
    public int TotalMatchingDevices { get; private set; }
    public int OverflowCount => Math.Max(0, TotalMatchingDevices - VisibleDevices.Count);
    public DashboardDevice? SelectedDevice { get; private set; }
    public bool IsDetailsOpen => SelectedDevice is not null;

    /// <summary>
    /// Recomputed on every access: blank names are dropped, and names that differ only in case
    /// collapse to the first one seen, sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> Workshops =>
        _devices
            .Select(device => device.Workshop)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public IReadOnlyList<string> Lines =>
        _devices
            .Select(device => device.Line)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public void ReplaceDevices(IEnumerable<DashboardDevice> devices, DateTimeOffset refreshedAt)
    {
        ArgumentNullException.ThrowIfNull(devices);
        _devices = devices.ToArray();
        LastRefreshedAt = refreshedAt;

        if (SelectedDevice is not null)
        {
            // Matched case-insensitively by device number; if the device is gone the selection
            // becomes null, which also closes the details.
            SelectedDevice = _devices.FirstOrDefault(device =>
                string.Equals(device.DeviceNumber, SelectedDevice.DeviceNumber, StringComparison.OrdinalIgnoreCase));
        }

        Rebuild();
    }

    public void SetCategoryFilter(DashboardCategory category)
    {
        CategoryFilter = category;
        RebuildVisibleDevices();
    }

    public void SetWorkshopFilter(string? workshop)
    {
        WorkshopFilter = NormalizeFilter(workshop);
        RebuildVisibleDevices();
    }

    public void SetLineFilter(string? line)
    {
        LineFilter = NormalizeFilter(line);
        RebuildVisibleDevices();
    }

    public void SetSearchText(string? searchText)
    {
        // Whitespace-only input becomes empty, which turns the search off.
        SearchText = searchText?.Trim() ?? string.Empty;
        RebuildVisibleDevices();
    }

    public void SetSort(DashboardSort sort)
    {
        Sort = sort;
        RebuildVisibleDevices();
    }

    public void ClearFilters()
    {
        CategoryFilter = DashboardCategory.All;
        WorkshopFilter = null;
        LineFilter = null;
        SearchText = string.Empty;
        RebuildVisibleDevices();
    }

    /// <summary>
    /// Selecting does not rebuild any list, so a device outside the current filter can still be
    /// selected and shown in details.
    /// </summary>
    public void SelectDevice(DashboardDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        SelectedDevice = device;
    }

    public void CloseDetails() => SelectedDevice = null;

    /// <summary>
    /// Blank filter values become null, meaning no filter on that field.
    /// </summary>
    private static string? NormalizeFilter(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void Rebuild()
    {
        // Statistics cover the whole snapshot, not the filtered list, and only five categories are
        // counted; SignalInvalid and Unknown devices are included only in the device count passed
        // first.
        Statistics = new DashboardStatistics(
            _devices.Count,
            Count(DashboardCategory.Producing),
            Count(DashboardCategory.Standby),
            Count(DashboardCategory.Fault),
            Count(DashboardCategory.PowerOff),
            Count(DashboardCategory.IoOffline));
        RebuildVisibleDevices();
    }

    private int Count(DashboardCategory category) =>
        _devices.Count(device => device.Category == category);

    private void RebuildVisibleDevices()
    {
        // Filters combine with AND; each clause is skipped when its criterion is All, null or
        // empty, and workshop and line must match whole values ignoring case.
        IEnumerable<DashboardDevice> query = _devices;
        if (CategoryFilter != DashboardCategory.All)
        {
            query = query.Where(device => device.Category == CategoryFilter);
        }

        if (WorkshopFilter is not null)
        {
            query = query.Where(device =>
                string.Equals(device.Workshop, WorkshopFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (LineFilter is not null)
        {
            query = query.Where(device =>
                string.Equals(device.Line, LineFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Search matches a case-insensitive substring of the device number only, e.g. "07" matches
        // "PR-0712".
        if (SearchText.Length > 0)
        {
            query = query.Where(device => device.DeviceNumber.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Device numbers compare ordinally ignoring case, so "D10" sorts before "D2"; any unlisted
        // sort value falls back to ascending device number.
        query = Sort switch
        {
            DashboardSort.DeviceNumberDescending => query.OrderByDescending(
                device => device.DeviceNumber,
                StringComparer.OrdinalIgnoreCase),
            DashboardSort.StateThenDeviceNumber => query
                .OrderBy(device => CategoryOrder(device.Category))
                .ThenBy(device => device.DeviceNumber, StringComparer.OrdinalIgnoreCase),
            DashboardSort.LineThenDeviceNumber => query
                .OrderBy(device => device.Line, StringComparer.OrdinalIgnoreCase)
                .ThenBy(device => device.DeviceNumber, StringComparer.OrdinalIgnoreCase),
            _ => query.OrderBy(device => device.DeviceNumber, StringComparer.OrdinalIgnoreCase)
        };

        // Materialized once so the total count and the first screen come from the same pass.
        DashboardDevice[] sorted = query.ToArray();
        TotalMatchingDevices = sorted.Length;
        VisibleDevices = sorted.Take(MaximumDevicesPerScreen).ToArray();
    }

    /// <summary>
    /// Puts faults first, then standby and producing devices; Unknown and any other value share the
    /// last rank.
    /// </summary>
    private static int CategoryOrder(DashboardCategory category) => category switch
    {
        DashboardCategory.Fault => 0,
        DashboardCategory.Standby => 1,
        DashboardCategory.Producing => 2,
        DashboardCategory.PowerOff => 3,
        DashboardCategory.IoOffline => 4,
        DashboardCategory.SignalInvalid => 5,
        _ => 6
    };
}
