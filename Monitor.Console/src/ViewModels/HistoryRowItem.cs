using System.Globalization;
using Monitor.Application.History;

namespace Monitor.Console.ViewModels;

public sealed record HistoryRangeOption(int Days, string Label);

/// <summary>
/// One history table row; times are shown in this machine's time zone.
/// </summary>
public sealed record HistoryRowItem(HistoryRecord Record)
{
    public string OccurredAtLabel => Format(Record.OccurredAt);

    /// <summary>An event that has not ended, or has no end, shows "--".</summary>
    public string EndedAtLabel => Record.EndedAt is { } endedAt ? Format(endedAt) : "--";

    private static string Format(DateTimeOffset value) =>
        value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
