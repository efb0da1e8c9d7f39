/*
 * Creates a verified database backup for a caller-given time and verifies an existing backup
 * identified by its path.
 */
namespace Monitor.Application.Maintenance;

public interface IDatabaseBackupService
{
    Task<DatabaseBackupResult> CreateVerifiedBackupAsync(
        DateTimeOffset createdAt,
        CancellationToken cancellationToken = default);

    Task<DatabaseBackupVerification> VerifyBackupAsync(
        string backupPath,
        CancellationToken cancellationToken = default);
}
