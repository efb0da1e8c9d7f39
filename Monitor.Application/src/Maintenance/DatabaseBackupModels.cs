/*
 * Hold a database backup's path and creation time together with the result of verifying that
 * backup file.
 */
namespace Monitor.Application.Maintenance;

public sealed record DatabaseBackupVerification(string BackupPath, bool IsValid, string? Error);

public sealed record DatabaseBackupResult(
    string BackupPath,
    DateTimeOffset CreatedAt,
    DatabaseBackupVerification Verification);
