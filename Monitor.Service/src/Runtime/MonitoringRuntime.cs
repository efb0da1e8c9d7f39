using Monitor.Application.Alarms;
using Monitor.Application.Devices;
using Monitor.Application.Runtime;
using Monitor.Core.Alarms;
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Core.StateMachine;
using Monitor.Service.Kvm;
using Monitor.Service.Rpc;
using Monitor.Service.Sessions;

namespace Monitor.Service.Runtime;

/// <summary>
/// Turns the live devices' IO samples into production states and alarms. Every change is stored
/// and published as "DeviceStateChanged" (a RuntimeDeviceSnapshot) or "AlarmChanged" (a
/// RuntimeAlarmSnapshot); IO and KVM communication changes are stored too.
/// </summary>
public sealed class MonitoringRuntime : IMonitoringRuntime
{
    public const string DeviceStateChangedEvent = "DeviceStateChanged";
    public const string AlarmChangedEvent = "AlarmChanged";

    private readonly IDeviceSessionSnapshotSource _sessions;
    private readonly KvmHealthChecker _kvm;
    private readonly IAlarmEventStore _store;
    private readonly IRpcEventPublisher _events;
    // The alarm engine and the device table are not thread-safe, so every entry point takes turns.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, LiveDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    private AlarmEngine? _alarms;

    public MonitoringRuntime(
        IDeviceSessionSnapshotSource sessions,
        KvmHealthChecker kvm,
        IAlarmEventStore store,
        IRpcEventPublisher events)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _kvm = kvm ?? throw new ArgumentNullException(nameof(kvm));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _events = events ?? throw new ArgumentNullException(nameof(events));
    }

    /// <summary>
    /// Starts or keeps the device's state engine; new thresholds give it a new one.
    /// </summary>
    public async Task TrackAsync(DeviceDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_devices.TryGetValue(definition.DeviceCode, out var live)
                && live.Definition.OnThresholdMv == definition.OnThresholdMv
                && live.Definition.OffThresholdMv == definition.OffThresholdMv)
            {
                live.Definition = definition;
            }
            else
            {
                _devices[definition.DeviceCode] = new LiveDevice(definition);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UntrackAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _devices.Remove(deviceCode);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Feeds each device's newest sample to its state engine and acts on every confirmed change.
    /// </summary>
    public async Task RefreshAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var alarms = await GetAlarmsAsync(cancellationToken);
            foreach (var live in _devices.Values.ToArray())
            {
                var code = live.Definition.DeviceCode;
                var session = _sessions.GetSnapshot(code);
                var kvm = _kvm.GetSnapshot(code);
                if (kvm?.Status == KvmHealthStatus.Online)
                {
                    live.LastKvmOnlineAt = kvm.LastCheckedAt;
                }

                var ioOnline = session is { CommunicationStatus: CommunicationStatus.Online, LastSample: not null };
                // A sample is counted once, however often the runtime refreshes between two polls.
                if (ioOnline && session!.LastSample!.Value.Timestamp != live.LastSampleAt)
                {
                    live.LastSampleAt = session.LastSample.Value.Timestamp;
                    live.Voltage = ToLamps(session.LastSample.Value, live.Definition);
                    await ApplyAsync(live, live.Engine.Evaluate(live.Voltage, true), alarms, now, cancellationToken);
                }
                else if (!ioOnline)
                {
                    await ApplyAsync(live, live.Engine.Evaluate(default, false), alarms, now, cancellationToken);
                }

                // Noted after the state, so a module lost in this refresh is the recent event.
                live.IoLink = await RecordLinkAsync(live, DeviceCommunicationChange.IoEventType, live.IoLink,
                    session?.CommunicationStatus is CommunicationStatus.Online or CommunicationStatus.Offline ? session.CommunicationStatus.ToString() : null,
                    now, cancellationToken);
                live.KvmLink = await RecordLinkAsync(live, DeviceCommunicationChange.KvmEventType, live.KvmLink,
                    kvm?.Status is KvmHealthStatus.Online or KvmHealthStatus.Offline ? kvm.Status.ToString() : null,
                    now, cancellationToken);

                // The times move on with every poll and probe; only a change in what the device
                // shows is an event.
                var snapshot = ToSnapshot(live, alarms);
                var shown = snapshot with { LastSampleAt = null, LastKvmOnlineAt = null };
                if (shown != live.Published)
                {
                    live.Published = shown;
                    _events.Publish(DeviceStateChangedEvent, snapshot);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RuntimeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var alarms = await GetAlarmsAsync(cancellationToken);
            return new RuntimeSnapshot(
                DateTimeOffset.Now,
                _devices.Values.OrderBy(live => live.Definition.DeviceCode, StringComparer.OrdinalIgnoreCase)
                    .Select(live => ToSnapshot(live, alarms)).ToArray(),
                alarms.GetActiveAlarms().OrderBy(alarm => alarm.OccurredAt).Select(ToSnapshot).ToArray());
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AlarmRecord> StartHandlingAsync(
        Guid alarmId,
        string operatorId,
        DateTimeOffset handledAt,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var alarm = (await GetAlarmsAsync(cancellationToken)).StartHandling(alarmId, operatorId, handledAt);
            await _store.PersistAlarmHandlingAsync(alarm, cancellationToken);
            _events.Publish(AlarmChangedEvent, ToSnapshot(alarm));
            return alarm;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AlarmEngine> GetAlarmsAsync(CancellationToken cancellationToken) =>
        _alarms ??= new AlarmEngine(await _store.LoadActiveAlarmsAsync(cancellationToken));

    private async Task ApplyAsync(
        LiveDevice live,
        DeviceStateResult result,
        AlarmEngine alarms,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var previous = live.State;
        live.State = result;
        var code = live.Definition.DeviceCode;
        // An open alarm means the device was last stored in Fault, even when this state engine is
        // new (after a restart or new thresholds): Fault again then raises no second alarm, and
        // any other state recovers it.
        var oldState = alarms.GetActiveAlarms().Any(alarm => string.Equals(alarm.DeviceCode, code, StringComparison.OrdinalIgnoreCase))
            ? ProductionState.Fault
            : previous.ProductionState;
        if (result.ProductionState == previous.ProductionState || result.ProductionState == oldState)
        {
            return;
        }

        var alarm = alarms.OnStateChanged(code, oldState, result.ProductionState, now);
        await _store.PersistStateChangeAsync(
            new DeviceStateTransition(code, Location(live.Definition), oldState, result.ProductionState, now, live.Voltage),
            alarm,
            cancellationToken);
        live.RecentEvent = RecentEvent("ProductionStateChanged", oldState.ToString(), result.ProductionState.ToString(), now);
        if (alarm is not null)
        {
            _events.Publish(AlarmChangedEvent, ToSnapshot(alarm));
        }
    }

    /// <summary>
    /// Returns the last Online or Offline status seen. Unknown, Starting and Degraded are no such
    /// status, and the first one seen is no change; a move from one to the other is stored.
    /// </summary>
    private async Task<string?> RecordLinkAsync(
        LiveDevice live,
        string eventType,
        string? last,
        string? current,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (current is null)
        {
            return last;
        }

        if (last is not null && last != current)
        {
            await _store.PersistCommunicationChangeAsync(
                new DeviceCommunicationChange(live.Definition.DeviceCode, Location(live.Definition), eventType, last, current, now),
                cancellationToken);
            live.RecentEvent = RecentEvent(eventType, last, current, now);
        }

        return current;
    }

    private static string RecentEvent(string eventType, string oldValue, string newValue, DateTimeOffset occurredAt) =>
        $"{occurredAt.ToLocalTime():yyyy-MM-dd HH:mm:ss} {eventType} {oldValue} → {newValue}";

    /// <summary>
    /// The module reads three AI values; a lamp wired to another channel reads 0 mV.
    /// </summary>
    private static VoltageSample ToLamps(TasIoVoltageSample sample, DeviceDefinition definition)
    {
        int Read(int channel) => channel switch
        {
            1 => sample.Ai1Mv,
            2 => sample.Ai2Mv,
            3 => sample.Ai3Mv,
            _ => 0
        };

        return new VoltageSample(Read(definition.RedChannel), Read(definition.YellowChannel), Read(definition.GreenChannel));
    }

    private static string Location(DeviceDefinition definition) =>
        $"{definition.Site} / {definition.Workshop} / {definition.Line}";

    private RuntimeDeviceSnapshot ToSnapshot(LiveDevice live, AlarmEngine alarms)
    {
        var definition = live.Definition;
        var session = _sessions.GetSnapshot(definition.DeviceCode);
        var kvm = _kvm.GetSnapshot(definition.DeviceCode);
        var alarm = alarms.GetActiveAlarms().FirstOrDefault(item =>
            string.Equals(item.DeviceCode, definition.DeviceCode, StringComparison.OrdinalIgnoreCase));
        return new RuntimeDeviceSnapshot(
            definition.DeviceCode,
            definition.Site,
            definition.Workshop,
            definition.Line,
            live.State.ProductionState,
            live.State.Red,
            live.State.Yellow,
            live.State.Green,
            session?.CommunicationStatus ?? CommunicationStatus.Unknown,
            $"{definition.IoIp}:{definition.IoPort}",
            session?.LastSample?.Timestamp,
            kvm?.Status ?? KvmHealthStatus.Starting,
            kvm?.Target.Endpoint.ToString() ?? definition.KvmIp,
            kvm?.Status == KvmHealthStatus.Online ? kvm.LastCheckedAt : live.LastKvmOnlineAt,
            alarm is null ? null : ToSnapshot(alarm),
            live.RecentEvent);
    }

    /// <summary>
    /// An alarm outlives its device's monitoring, so its location is empty once the device is gone.
    /// </summary>
    private RuntimeAlarmSnapshot ToSnapshot(AlarmRecord alarm) => new(
        alarm.Id,
        alarm.DeviceCode,
        _devices.TryGetValue(alarm.DeviceCode, out var live) ? Location(live.Definition) : string.Empty,
        alarm.Status,
        alarm.OccurredAt,
        alarm.HandledAt,
        alarm.HandledBy,
        alarm.SoundAcknowledged);

    private sealed class LiveDevice(DeviceDefinition definition)
    {
        public DeviceDefinition Definition { get; set; } = definition;

        public DeviceStateEngine Engine { get; } =
            new(new StateEngineOptions(definition.OnThresholdMv, definition.OffThresholdMv, 3));

        public DeviceStateResult State { get; set; }

        public VoltageSample Voltage { get; set; }

        public DateTimeOffset? LastSampleAt { get; set; }

        public DateTimeOffset? LastKvmOnlineAt { get; set; }

        public RuntimeDeviceSnapshot? Published { get; set; }

        public string? IoLink { get; set; }

        public string? KvmLink { get; set; }

        public string? RecentEvent { get; set; }
    }
}
