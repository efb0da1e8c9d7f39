/*
 * Declares reading the combined device and active-alarm snapshot, and starting one operator's
 * handling of an alarm, returning the updated record.
 */
using Monitor.Application.Runtime;
using Monitor.Core.Alarms;

namespace Monitor.Service.Runtime;

public interface IMonitoringRuntime
{
    Task<RuntimeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    Task<AlarmRecord> StartHandlingAsync(
        Guid alarmId,
        string operatorId,
        DateTimeOffset handledAt,
        CancellationToken cancellationToken = default);
}
