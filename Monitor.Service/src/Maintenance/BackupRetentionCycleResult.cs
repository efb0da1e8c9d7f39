using Monitor.Application.History;
using Monitor.Application.Maintenance;

namespace Monitor.Service.Maintenance;
/// <summary>One completed daily attempt.</summary>
public sealed record BackupRetentionCycleResult(
    DatabaseBackupResult BackupResult,
    HistoryClearResult HistoryClearResult);
