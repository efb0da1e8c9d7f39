/*
 * Records the service exchanges with its clients: a sign-in request and its result, a request to
 * start handling an alarm, and a runtime snapshot of the monitored devices with their signals, IO
 * and KVM status, and the active alarms.
 */
using Monitor.Application.Users;
using Monitor.Core.Alarms;
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Core.StateMachine;

namespace Monitor.Application.Runtime;

public sealed record RuntimeAuthenticationRequest(string Username, string Password);

/// <summary>
/// A failed sign-in carries neither token nor user.
/// </summary>
public sealed record RuntimeAuthenticationResult(
    bool IsAuthenticated,
    string? SessionToken,
    UserRecord? User);

/// <summary>
/// HandledAt is supplied by the caller and is not taken from the service's clock.
/// </summary>
public sealed record RuntimeStartHandlingRequest(Guid AlarmId, DateTimeOffset HandledAt);

/// <summary>
/// HandledBy is the handling user's id as text, as the alarm stores it.
/// </summary>
public sealed record RuntimeAlarmSnapshot(
    Guid AlarmId,
    string DeviceCode,
    string Location,
    AlarmStatus Status,
    DateTimeOffset OccurredAt,
    DateTimeOffset? HandledAt,
    string? HandledBy,
    bool SoundAcknowledged);

/// <summary>
/// Each device carries its lamp signals, its IO and KVM status with their endpoints, and its
/// current alarm, which is nullable.
/// </summary>
public sealed record RuntimeDeviceSnapshot(
    string DeviceCode,
    string Site,
    string Workshop,
    string Line,
    ProductionState ProductionState,
    bool RedSignal,
    bool YellowSignal,
    bool GreenSignal,
    CommunicationStatus IoStatus,
    string IoEndpoint,
    DateTimeOffset? LastSampleAt,
    KvmHealthStatus KvmStatus,
    string KvmEndpoint,
    DateTimeOffset? LastKvmOnlineAt,
    RuntimeAlarmSnapshot? CurrentAlarm,
    string? RecentEvent);

/// <summary>
/// GeneratedAt stamps the whole snapshot, so every device and alarm in it belongs to one moment.
/// </summary>
public sealed record RuntimeSnapshot(
    DateTimeOffset GeneratedAt,
    IReadOnlyList<RuntimeDeviceSnapshot> Devices,
    IReadOnlyList<RuntimeAlarmSnapshot> ActiveAlarms);
