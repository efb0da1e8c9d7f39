using System.Globalization;
using Microsoft.Data.Sqlite;
using Monitor.Application.Maintenance;

namespace Monitor.Infrastructure.Database;

public sealed class SqliteDatabaseBackupService : IDatabaseBackupService
{
    /// <summary>
    /// Only files named like this are pruned, so other files in the folder are never removed. The
    /// fixed-width UTC stamp makes name order the same as time order.
    /// </summary>
    private const string FilePrefix = "rcs-backup-";
    private const string FileExtension = ".db";

    private readonly DatabaseInitializer _database;
    private readonly string _directory;
    private readonly int _retentionCount;

    public SqliteDatabaseBackupService(DatabaseInitializer database, string directory, int retentionCount)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(retentionCount);
        _directory = Path.GetFullPath(directory);
        _retentionCount = retentionCount;
    }

    public async Task<DatabaseBackupResult> CreateVerifiedBackupAsync(DateTimeOffset createdAt, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory);
        string backupPath = Path.Combine(_directory,
            FilePrefix + createdAt.UtcDateTime.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + FileExtension);

        await using (SqliteConnection source = _database.CreateConnection())
        await using (SqliteConnection target = OpenFile(backupPath, SqliteOpenMode.ReadWriteCreate))
        {
            await source.OpenAsync(cancellationToken);
            await target.OpenAsync(cancellationToken);
            // The online backup API copies a consistent snapshot, including pages still in the WAL
            // file, which a plain file copy of the live database would miss.
            source.BackupDatabase(target);
            // The copy inherits WAL mode; a rollback journal makes it one self-contained file that
            // a read-only open leaves without -wal and -shm companions.
            await using SqliteCommand journal = target.CreateCommand();
            journal.CommandText = "PRAGMA journal_mode = DELETE;";
            await journal.ExecuteNonQueryAsync(cancellationToken);
        }

        DatabaseBackupVerification verification = await VerifyBackupAsync(backupPath, cancellationToken);
        // Older backups are pruned only after a good copy, so a failed run never costs a good one.
        if (verification.IsValid) Prune();
        return new DatabaseBackupResult(backupPath, createdAt, verification);
    }

    public async Task<DatabaseBackupVerification> VerifyBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        if (!File.Exists(backupPath)) return new DatabaseBackupVerification(backupPath, false, "The backup file does not exist.");
        try
        {
            await using SqliteConnection connection = OpenFile(backupPath, SqliteOpenMode.ReadOnly);
            await connection.OpenAsync(cancellationToken);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            // integrity_check answers a single "ok" row when the file is sound, else the problems.
            string? result = await command.ExecuteScalarAsync(cancellationToken) as string;
            return result == "ok"
                ? new DatabaseBackupVerification(backupPath, true, null)
                : new DatabaseBackupVerification(backupPath, false, result ?? "The integrity check gave no result.");
        }
        catch (SqliteException exception)
        {
            return new DatabaseBackupVerification(backupPath, false, exception.Message);
        }
    }

    private void Prune()
    {
        IEnumerable<string> stale = Directory.GetFiles(_directory, FilePrefix + "*" + FileExtension)
            .OrderByDescending(static path => Path.GetFileName(path), StringComparer.Ordinal)
            .Skip(_retentionCount);
        foreach (string path in stale) File.Delete(path);
    }

    /// <summary>
    /// Unpooled, so the file is released on dispose and can be pruned or moved afterwards.
    /// </summary>
    private static SqliteConnection OpenFile(string path, SqliteOpenMode mode) => new(
        new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
}
