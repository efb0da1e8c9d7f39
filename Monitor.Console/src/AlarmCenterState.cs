/*
 * Holds the list of active alarms shown in the alarm center, with each alarm labelled by how long
 * it has been open. ReplaceActiveAlarms checks a whole batch and swaps it in, ApplyHandlingResult
 * replaces one alarm that is already present, and RefreshDurations only recomputes the labels. All
 * three rebuild the list through WithDuration, using the clock value the caller passes in. Each
 * call assigns a new array instead of changing the old one, so an Items list read earlier keeps
 * its earlier contents.
 */
using Monitor.Core.Alarms;

namespace Monitor.Console;

public sealed class AlarmCenterState
{
    private IReadOnlyList<AlarmCenterItem> _items = [];

    public AlarmCenterState(IEnumerable<AlarmCenterItem> activeAlarms, DateTimeOffset now)
    {
        ReplaceActiveAlarms(activeAlarms, now);
    }

    public IReadOnlyList<AlarmCenterItem> Items => _items;
    public int ActiveCount => _items.Count;
    public bool IsEmpty => _items.Count == 0;

    public void ReplaceActiveAlarms(IEnumerable<AlarmCenterItem> activeAlarms, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(activeAlarms);
        var alarms = activeAlarms.ToArray();
        // Both New and Processing count as active; any other status rejects the whole batch and
        // leaves the previous items unchanged.
        if (alarms.Any(item =>
                item.Status is not AlarmStatus.New and not AlarmStatus.Processing))
        {
            throw new ArgumentException(
                "Only active alarms can appear in the alarm center.",
                nameof(activeAlarms));
        }

        // Duplicate ids are rejected. For example, three items where two share an id give two
        // distinct ids against a length of three, so the batch throws.
        if (alarms.Select(item => item.AlarmId).Distinct().Count() != alarms.Length)
        {
            throw new ArgumentException(
                "An alarm can appear only once in the alarm center.",
                nameof(activeAlarms));
        }

        // Newest alarms come first, and ties are broken by device number, ignoring case. Every
        // label in the batch is measured against the same now.
        _items = alarms
            .OrderByDescending(item => item.OccurredAt)
            .ThenBy(item => item.DeviceNumber, StringComparer.OrdinalIgnoreCase)
            .Select(item => WithDuration(item, now))
            .ToArray();
    }

    public void ApplyHandlingResult(AlarmCenterItem processingAlarm, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(processingAlarm);
        if (processingAlarm.Status != AlarmStatus.Processing)
        {
            throw new ArgumentException(
                "A handling result must be in Processing state.",
                nameof(processingAlarm));
        }

        if (_items.All(item => item.AlarmId != processingAlarm.AlarmId))
        {
            throw new KeyNotFoundException(
                $"Active alarm {processingAlarm.AlarmId} was not found.");
        }

        // The incoming item may carry a different OccurredAt or DeviceNumber, so the list is
        // sorted again rather than patched in place.
        _items = _items
            .Select(item => item.AlarmId == processingAlarm.AlarmId ? processingAlarm : item)
            .OrderByDescending(item => item.OccurredAt)
            .ThenBy(item => item.DeviceNumber, StringComparer.OrdinalIgnoreCase)
            .Select(item => WithDuration(item, now))
            .ToArray();
    }

    public void RefreshDurations(DateTimeOffset now)
    {
        _items = _items.Select(item => WithDuration(item, now)).ToArray();
    }

    private static AlarmCenterItem WithDuration(AlarmCenterItem item, DateTimeOffset now)
    {
        // An OccurredAt later than now is treated as zero elapsed time. Units are truncated: 3930
        // seconds gives 1时5分, 90 seconds gives 1分, and 45 seconds gives 45秒.
        var duration = now > item.OccurredAt ? now - item.OccurredAt : TimeSpan.Zero;
        var text = duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}时{duration.Minutes}分"
            : duration.TotalMinutes >= 1
                ? $"{(int)duration.TotalMinutes}分"
                : $"{(int)duration.TotalSeconds}秒";
        return item with { DurationLabel = text };
    }
}
