/*
 * Alarm center service that reports no active alarms and fails every handling request with an
 * InvalidOperationException.
 */
namespace Monitor.Console;

internal sealed class UnavailableAlarmCenterService : IAlarmCenterService
{
    public ValueTask<IReadOnlyList<AlarmCenterItem>> GetActiveAlarmsAsync(
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult<IReadOnlyList<AlarmCenterItem>>(Array.Empty<AlarmCenterItem>());
    }

    public ValueTask<AlarmCenterItem> StartHandlingAsync(
        Guid alarmId,
        string operatorId,
        DateTimeOffset handledAt,
        CancellationToken cancellationToken)
    {
        // The exception is carried inside the returned ValueTask, so it surfaces when the caller
        // awaits the call, not when the method is called.
        return ValueTask.FromException<AlarmCenterItem>(
            new InvalidOperationException("Alarm command service is unavailable."));
    }
}
