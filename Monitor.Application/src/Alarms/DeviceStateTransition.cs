using Monitor.Core.StateMachine;

namespace Monitor.Application.Alarms;

/// <summary>
/// One confirmed change of a device's production state with the lamp voltages that caused it.
/// </summary>
public sealed record DeviceStateTransition(
    string DeviceCode,
    string? LocationSnapshot,
    ProductionState OldState,
    ProductionState NewState,
    DateTimeOffset OccurredAt,
    VoltageSample VoltageSnapshot);
