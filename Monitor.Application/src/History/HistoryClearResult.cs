/*
 * Holds deleted alarm and event counts with their checked sum.
 */
namespace Monitor.Application.History;

public sealed record HistoryClearResult(int AlarmsDeleted, int EventsDeleted)
{
    public int TotalDeleted
    {
        // A sum past int.MaxValue throws OverflowException instead of wrapping negative.
        get { return checked(AlarmsDeleted + EventsDeleted); }
    }
}
