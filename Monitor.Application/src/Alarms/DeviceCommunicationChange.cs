namespace Monitor.Application.Alarms;

/// <summary>
/// One move of a device's IO module or KVM between Online and Offline, filed under Communication.
/// </summary>
public sealed record DeviceCommunicationChange(
    string DeviceCode,
    string? LocationSnapshot,
    string EventType,
    string OldValue,
    string NewValue,
    DateTimeOffset OccurredAt)
{
    public const string IoEventType = "IoCommunicationChanged";
    public const string KvmEventType = "KvmStatusChanged";
}
