/*
 * Immutable alarm entry for one device; handled and recovered fields are nullable.
 */
namespace Monitor.Core.Alarms;

public sealed record AlarmRecord(
    Guid Id,
    string DeviceCode,
    AlarmStatus Status,
    DateTimeOffset OccurredAt,
    DateTimeOffset? HandledAt,
    string? HandledBy,
    DateTimeOffset? RecoveredAt)
{
    /// <summary>
    /// Init-only, so it changes only through a with-expression copy.
    /// </summary>
    public bool SoundAcknowledged { get; init; }
}
