/*
 * Contract for storing alarm-related events and reading back the alarms that are still active.
 */
using Monitor.Core.Alarms;

namespace Monitor.Application.Alarms;

public interface IAlarmEventStore
{
    /// <summary>
    /// The alarm is nullable, so a transition may be persisted with no alarm attached.
    /// </summary>
    Task PersistStateChangeAsync(
        DeviceStateTransition transition,
        AlarmRecord? alarm,
        CancellationToken cancellationToken = default);

    Task PersistCommunicationChangeAsync(
        DeviceCommunicationChange change,
        CancellationToken cancellationToken = default);

    Task PersistAlarmHandlingAsync(
        AlarmRecord alarm,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AlarmRecord>> LoadActiveAlarmsAsync(
        CancellationToken cancellationToken = default);
}
