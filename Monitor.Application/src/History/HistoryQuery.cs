namespace Monitor.Application.History;

/// <summary>
/// Blank DeviceCode and EventType filters mean no filter once HistoryService normalises them.
/// </summary>
public sealed record HistoryQuery(
    HistoryCategory Category,
    DateTimeOffset From,
    DateTimeOffset To,
    string? DeviceCode = null,
    string? EventType = null);
