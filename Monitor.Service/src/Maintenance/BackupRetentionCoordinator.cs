using Monitor.Application.History;
using Monitor.Application.Maintenance;

namespace Monitor.Service.Maintenance;

/// <summary>
/// One backup-then-clear cycle. The caller supplies now, which fixes both the backup time and the
/// history cutoff.
/// </summary>
public sealed class BackupRetentionCoordinator
{
    private readonly IDatabaseBackupService _backups;
    private readonly HistoryService _history;
    private readonly BackupRetentionOptions _options;

    public BackupRetentionCoordinator(IDatabaseBackupService backups, HistoryService history, BackupRetentionOptions options)
    {
        _backups = backups ?? throw new ArgumentNullException(nameof(backups));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// History is cleared only after a backup that verifies holds it.
    /// </summary>
    public async Task<BackupRetentionCycleResult> RunCycleAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var backup = await _backups.CreateVerifiedBackupAsync(now, cancellationToken);
        // Throwing here leaves every history row in place.
        if (!backup.Verification.IsValid)
        {
            throw new InvalidOperationException(
                $"Backup {backup.BackupPath} failed verification: {backup.Verification.Error}");
        }

        // With a seven-day retention, a cycle at noon sets the cutoff to noon seven days earlier.
        var cleared = await _history.ClearAsync(
            new HistoryClearRequest(now - _options.HistoryRetention),
            HistoryAccessRole.Administrator,
            cancellationToken);
        return new BackupRetentionCycleResult(backup, cleared);
    }
}
