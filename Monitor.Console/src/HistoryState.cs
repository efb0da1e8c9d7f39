/*
 * Keeps the history view's chosen category, day range and displayed rows. Replace rebuilds the
 * rows newest first, and BuildQuery turns the current choices into a query window that ends at the
 * supplied time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Monitor.Application.History;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

public sealed class HistoryState
{
    /// <summary>
    /// Starts empty, so IsEmpty is true until the first Replace.
    /// </summary>
    private IReadOnlyList<HistoryRowItem> _items = [];

    /// <summary>
    /// These day counts are the only values BuildQuery accepts.
    /// </summary>
    public static IReadOnlyList<HistoryRangeOption> RangeOptions { get; } =
    [
        new(1, "最近1天"),
        new(3, "最近3天"),
        new(7, "最近7天")
    ];

    public int RangeDays { get; set; } = 7;
    public HistoryCategory Category { get; private set; }
    public IReadOnlyList<HistoryRowItem> Items => _items;
    public bool IsEmpty => _items.Count == 0;

    public void SelectCategory(HistoryCategory category) => Category = category;

    public void Replace(IEnumerable<HistoryRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Rows with the same OccurredAt are ordered by Id descending using ordinal comparison, so
        // the order is repeatable. ToArray takes a snapshot of the source.
        _items = records.OrderByDescending(static record => record.OccurredAt)
            .ThenByDescending(static record => record.Id, StringComparer.Ordinal)
            .Select(static record => new HistoryRowItem(record))
            .ToArray();
    }

    /// <summary>
    /// For example, RangeDays 3 with now at 10:00 gives a window from 10:00 three days earlier up
    /// to now. The setter accepts any int, but any value other than 1, 3 or 7 throws here.
    /// </summary>
    public HistoryQuery BuildQuery(DateTimeOffset now, string? deviceCode, string? eventType)
    {
        return RangeDays switch
        {
            1 or 3 or 7 => new(Category, now.AddDays(-RangeDays), now, Normalize(deviceCode), Normalize(eventType)),
            _ => throw new InvalidOperationException("History range must be 1, 3, or 7 days.")
        };
    }

    public string CategoryLabel => Category switch
    {
        HistoryCategory.Fault => "故障",
        HistoryCategory.Communication => "通信异常",
        HistoryCategory.RemoteAccess => "远程查看",
        HistoryCategory.System => "系统事件",
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// A whitespace-only filter such as "  " trims to empty and is returned as null, the same as no
    /// filter.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }
}
