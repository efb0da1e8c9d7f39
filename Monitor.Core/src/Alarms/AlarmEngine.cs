/*
 * Tracks at most one active alarm per device code and turns production-state transitions into
 * alarm records. OnStateChanged opens a New alarm when a device enters Fault. When the device
 * leaves Fault, it removes that alarm and returns a recovered copy. StartHandling moves a New
 * alarm to Processing for one operator. Each change stores a new with-copy under the same key, so
 * callers should keep the returned record. The second constructor rebuilds this state from alarms
 * that are still active.
 */
using Monitor.Core.StateMachine;

namespace Monitor.Core.Alarms;

public sealed class AlarmEngine
{
    /// <summary>
    /// Keyed by device code ignoring case, so "a1" and "A1" share one slot; it holds only New or
    /// Processing alarms.
    /// </summary>
    private readonly Dictionary<string, AlarmRecord> _activeAlarms =
        new(StringComparer.OrdinalIgnoreCase);

    public AlarmEngine()
    {
    }

    public AlarmEngine(IEnumerable<AlarmRecord> activeAlarms)
    {
        ArgumentNullException.ThrowIfNull(activeAlarms);

        foreach (var alarm in activeAlarms)
        {
            // Rejects any alarm whose status is not New or Processing, or that already has a
            // recovery time.
            if (alarm.Status is not AlarmStatus.New and not AlarmStatus.Processing
                || alarm.RecoveredAt.HasValue)
            {
                throw new ArgumentException(
                    "Only active alarms can be restored.",
                    nameof(activeAlarms));
            }

            // A second alarm for the same device code, compared ignoring case, fails the whole
            // restore.
            if (!_activeAlarms.TryAdd(alarm.DeviceCode, alarm))
            {
                throw new ArgumentException(
                    $"More than one active alarm was supplied for device {alarm.DeviceCode}.",
                    nameof(activeAlarms));
            }
        }
    }

    /// <summary>
    /// Returns the alarm this transition opens, closes or finds, or null when it touches none.
    /// </summary>
    public AlarmRecord? OnStateChanged(
        string deviceCode,
        ProductionState oldState,
        ProductionState newState,
        DateTimeOffset occurredAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);

        // Leaving Fault closes the device's alarm and stamps it with occurredAt: a Processing
        // alarm becomes Recovered, and a New one becomes AutoRecovered. For example, Fault to
        // Standby after StartHandling gives Recovered.
        if (oldState == ProductionState.Fault && newState != ProductionState.Fault)
        {
            if (!_activeAlarms.Remove(deviceCode, out var activeAlarm))
            {
                return null;
            }

            return activeAlarm with
            {
                Status = activeAlarm.Status == AlarmStatus.Processing
                    ? AlarmStatus.Recovered
                    : AlarmStatus.AutoRecovered,
                RecoveredAt = occurredAt
            };
        }

        // Only a change from a non-Fault state into Fault goes on; Fault to Fault and all other
        // transitions return null.
        if (newState != ProductionState.Fault || oldState == ProductionState.Fault)
        {
            return null;
        }

        // If a device re-enters Fault while its alarm is still active, the existing alarm is
        // returned unchanged, so OccurredAt keeps the first fault time.
        if (_activeAlarms.TryGetValue(deviceCode, out var currentAlarm))
        {
            return currentAlarm;
        }

        var newAlarm = new AlarmRecord(
            Id: Guid.NewGuid(),
            DeviceCode: deviceCode,
            Status: AlarmStatus.New,
            OccurredAt: occurredAt,
            HandledAt: null,
            HandledBy: null,
            RecoveredAt: null);

        _activeAlarms[deviceCode] = newAlarm;
        return newAlarm;
    }

    /// <summary>
    /// Finds the alarm by Id and claims it for operatorId. A repeat call by the same operator,
    /// ignoring case, only sets SoundAcknowledged, and another operator gets an exception.
    /// </summary>
    public AlarmRecord StartHandling(
        Guid alarmId,
        string operatorId,
        DateTimeOffset handledAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operatorId);

        var activeAlarm = _activeAlarms
           .SingleOrDefault(item => item.Value.Id == alarmId);

        // When no entry matches, SingleOrDefault yields a default pair whose Value is null.
        if (activeAlarm.Value is null)
        {
            throw new KeyNotFoundException(
                $"Active alarm {alarmId} was not found.");
        }

        var alarm = activeAlarm.Value;

        if (alarm.Status == AlarmStatus.Processing)
        {
            if (!string.Equals(
                    alarm.HandledBy,
                    operatorId,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The alarm is already being handled by another operator.");
            }

            var alreadyAcknowledgedAlarm = alarm with
            {
                SoundAcknowledged = true
            };

            _activeAlarms[activeAlarm.Key] = alreadyAcknowledgedAlarm;
            return alreadyAcknowledgedAlarm;
        }

        if (alarm.Status != AlarmStatus.New)
        {
            throw new InvalidOperationException(
                $"Alarm status {alarm.Status} cannot start handling.");
        }

        var processingAlarm = alarm with
        {
            Status = AlarmStatus.Processing,
            HandledAt = handledAt,
            HandledBy = operatorId,
            SoundAcknowledged = true
        };

        _activeAlarms[activeAlarm.Key] = processingAlarm;
        return processingAlarm;
    }

    public IReadOnlyCollection<AlarmRecord> GetActiveAlarms()
    {
        // Copies the values into a new array, so later adds or removals do not change what the
        // caller holds.
        return _activeAlarms.Values.ToArray();
    }
}
