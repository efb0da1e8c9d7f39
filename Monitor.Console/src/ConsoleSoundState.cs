/*
 * Tracks which active alarms need an audible alert and whether each one has been acknowledged, and
 * combines this with a global mute. ReplaceActiveAlarms brings both collections in line with the
 * latest active set, and AcknowledgeAlarm marks a single alarm as heard. ShouldPlayAlarmSound is
 * true only when sound is not muted and some sound-required alarm is still unacknowledged.
 */
namespace Monitor.Console;

public sealed class ConsoleSoundState
{
    private readonly Dictionary<Guid, bool> _alarmAcknowledgements = [];
    private readonly HashSet<Guid> _soundRequiredAlarms = [];

    public ConsoleSoundState(bool initiallyMuted)
    {
        IsGloballyMuted = initiallyMuted;
    }

    public bool IsGloballyMuted { get; private set; }

    public bool ShouldPlayAlarmSound =>
        !IsGloballyMuted &&
        _soundRequiredAlarms.Any(alarmId => !_alarmAcknowledgements.GetValueOrDefault(alarmId));

    public void ReplaceActiveAlarms(IEnumerable<AlarmCenterItem> activeAlarms)
    {
        ArgumentNullException.ThrowIfNull(activeAlarms);
        var alarms = activeAlarms.ToArray();
        var activeIds = alarms.Select(alarm => alarm.AlarmId).ToHashSet();
        // The keys are copied with ToArray before the loop, because removing entries from the
        // dictionary while enumerating it would throw.
        foreach (var removed in _alarmAcknowledgements.Keys
                     .Where(id => !activeIds.Contains(id))
                     .ToArray())
        {
            _alarmAcknowledgements.Remove(removed);
            _soundRequiredAlarms.Remove(removed);
        }

        foreach (var alarm in alarms)
        {
            // The batch's value overwrites any local acknowledgement, so an alarm acknowledged
            // here becomes unacknowledged again if the batch reports false.
            _alarmAcknowledgements[alarm.AlarmId] = alarm.SoundAcknowledged;
            if (alarm.SoundRequired)
            {
                _soundRequiredAlarms.Add(alarm.AlarmId);
            }
            else
            {
                _soundRequiredAlarms.Remove(alarm.AlarmId);
            }
        }
    }

    public void AcknowledgeAlarm(Guid alarmId)
    {
        if (!_alarmAcknowledgements.ContainsKey(alarmId))
        {
            throw new KeyNotFoundException($"Active alarm {alarmId} was not found.");
        }

        _alarmAcknowledgements[alarmId] = true;
    }

    public bool IsAlarmAcknowledged(Guid alarmId)
    {
        // Ids that are not known return false.
        return _alarmAcknowledgements.GetValueOrDefault(alarmId);
    }

    public void SetGlobalMute(bool isMuted)
    {
        IsGloballyMuted = isMuted;
    }
}
