/*
 * Creates or upgrades the SQLite database file and hands out connections to it. InitializeAsync
 * uses one connection and a fixed order: create missing tables, add columns that older tables
 * lack, backfill values in those columns, then build indexes. CreateConnection and
 * ExecuteInTransactionAsync give callers fresh connections from the same connection string, with
 * foreign keys on. Repositories query the tables that InitializeAsync creates.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Monitor.Infrastructure.Database;

public sealed class DatabaseInitializer
{
    private readonly string _connectionString;

    /// <summary>
    /// Columns to add when an existing table lacks them. Each definition starts with the column
    /// name and a space, because EnsureRequiredColumnsAsync takes the text before the first space
    /// as the name. Every NOT NULL entry carries a default, which SQLite requires when adding such
    /// a column to a table with rows.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RequiredColumns =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Devices"] = [
                "Site TEXT NOT NULL DEFAULT ''",
                "Workshop TEXT NOT NULL DEFAULT ''",
                "Line TEXT NOT NULL DEFAULT ''",
                "IoIp TEXT NOT NULL DEFAULT ''",
                "IoPort INTEGER NOT NULL DEFAULT 10123",
                "ModbusUnitId INTEGER NOT NULL DEFAULT 1",
                "FunctionCode INTEGER NOT NULL DEFAULT 4",
                "AiRangeMaxVolt REAL NOT NULL DEFAULT 10.0",
                "KvmIp TEXT NOT NULL DEFAULT ''",
                "KvmHostName TEXT NULL",
                "KvmMacAddress TEXT NULL",
                "KvmImageVersion TEXT NULL",
                "KvmAppVersion TEXT NULL",
                "RedChannel INTEGER NOT NULL DEFAULT 1",
                "YellowChannel INTEGER NOT NULL DEFAULT 2",
                "GreenChannel INTEGER NOT NULL DEFAULT 3",
                "OnThresholdMv INTEGER NOT NULL DEFAULT 3500",
                "OffThresholdMv INTEGER NOT NULL DEFAULT 1500"],
            ["Alarms"] = [
                "DeviceCodeSnapshot TEXT NOT NULL DEFAULT ''",
                "LocationSnapshot TEXT NULL",
                "OldState TEXT NOT NULL DEFAULT 'Unknown'",
                "RecoveredState TEXT NULL",
                "VoltageSnapshot TEXT NOT NULL DEFAULT '{}'",
                "SoundAcknowledged INTEGER NOT NULL DEFAULT 0"],
            ["Events"] = [
                "DeviceCodeSnapshot TEXT NULL",
                "LocationSnapshot TEXT NULL",
                "OldValue TEXT NULL",
                "NewValue TEXT NULL",
                "OperatorId TEXT NULL"],
            ["LicenseState"] = [
                "ValidationError TEXT NULL",
                "LicenseId TEXT NULL",
                "TrustedTimeMirror TEXT NULL",
                "TrustedTimeMac TEXT NULL"]
        };

    /// <summary>
    /// IF NOT EXISTS makes rerunning harmless but leaves existing tables unchanged, which is why
    /// missing columns are added separately. The CHECK on LicenseState keeps that table to at most
    /// one row, with Id 1.
    /// </summary>
    private const string SchemaSql = """
        PRAGMA journal_mode = WAL;
        PRAGMA foreign_keys = ON;

        CREATE TABLE IF NOT EXISTS Devices (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            DeviceCode TEXT NOT NULL UNIQUE,
            Site TEXT NOT NULL DEFAULT '',
            Workshop TEXT NOT NULL DEFAULT '',
            Line TEXT NOT NULL DEFAULT '',
            IoIp TEXT NOT NULL DEFAULT '',
            IoPort INTEGER NOT NULL DEFAULT 10123,
            ModbusUnitId INTEGER NOT NULL DEFAULT 1,
            FunctionCode INTEGER NOT NULL DEFAULT 4,
            AiRangeMaxVolt REAL NOT NULL DEFAULT 10.0,
            KvmIp TEXT NOT NULL DEFAULT '',
            KvmHostName TEXT NULL,
            KvmMacAddress TEXT NULL,
            KvmImageVersion TEXT NULL,
            KvmAppVersion TEXT NULL,
            RedChannel INTEGER NOT NULL DEFAULT 1,
            YellowChannel INTEGER NOT NULL DEFAULT 2,
            GreenChannel INTEGER NOT NULL DEFAULT 3,
            OnThresholdMv INTEGER NOT NULL DEFAULT 3500,
            OffThresholdMv INTEGER NOT NULL DEFAULT 1500,
            Enabled INTEGER NOT NULL DEFAULT 1,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            DeletedAt TEXT NULL
        );

        CREATE TABLE IF NOT EXISTS Users (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Username TEXT NOT NULL UNIQUE,
            PasswordHash TEXT NOT NULL,
            Role TEXT NOT NULL,
            Enabled INTEGER NOT NULL DEFAULT 1,
            CreatedAt TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Alarms (
            Id TEXT PRIMARY KEY,
            DeviceId INTEGER NOT NULL,
            DeviceCodeSnapshot TEXT NOT NULL DEFAULT '',
            LocationSnapshot TEXT NULL,
            Status TEXT NOT NULL,
            OccurredAt TEXT NOT NULL,
            HandledAt TEXT NULL,
            HandledBy INTEGER NULL,
            RecoveredAt TEXT NULL,
            OldState TEXT NOT NULL DEFAULT 'Unknown',
            RecoveredState TEXT NULL,
            VoltageSnapshot TEXT NOT NULL DEFAULT '{}',
            SoundAcknowledged INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (DeviceId) REFERENCES Devices(Id),
            FOREIGN KEY (HandledBy) REFERENCES Users(Id)
        );

        CREATE TABLE IF NOT EXISTS Events (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            DeviceId INTEGER NULL,
            DeviceCodeSnapshot TEXT NULL,
            LocationSnapshot TEXT NULL,
            EventType TEXT NOT NULL,
            OldValue TEXT NULL,
            NewValue TEXT NULL,
            OperatorId TEXT NULL,
            OccurredAt TEXT NOT NULL,
            Details TEXT NULL,
            FOREIGN KEY (DeviceId) REFERENCES Devices(Id)
        );

        CREATE TABLE IF NOT EXISTS Settings (
            Key TEXT PRIMARY KEY,
            Value TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS LicenseState (
            Id INTEGER PRIMARY KEY CHECK (Id = 1),
            Status TEXT NOT NULL,
            LastTrustedTime TEXT NULL,
            UpdatedAt TEXT NOT NULL
        );
        """;

    /// <summary>
    /// The partial unique index allows at most one alarm per device that is New or Processing and
    /// not recovered; a second such insert fails. The NOCASE indexes make codes or usernames that
    /// differ only in case, such as "ABC" and "abc", conflict. If existing rows already break a
    /// unique index, creating it throws and InitializeAsync fails.
    /// </summary>
    private const string IndexSql = """
        CREATE UNIQUE INDEX IF NOT EXISTS IX_Alarms_OneActivePerDevice
        ON Alarms(DeviceId)
        WHERE Status IN ('New', 'Processing') AND RecoveredAt IS NULL;

        CREATE UNIQUE INDEX IF NOT EXISTS IX_Devices_DeviceCode_NoCase
        ON Devices(DeviceCode COLLATE NOCASE);

        CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_Username_NoCase
        ON Users(Username COLLATE NOCASE);

        CREATE INDEX IF NOT EXISTS IX_Events_OccurredAt ON Events(OccurredAt);
        CREATE INDEX IF NOT EXISTS IX_Alarms_OccurredAt ON Alarms(OccurredAt);
        """;

    /// <summary>
    /// Fills snapshot columns that ALTER TABLE added as empty or null. For Alarms, COALESCE keeps
    /// '' when the device row is gone, since a null subquery result would break NOT NULL; Events
    /// may take null. Processing alarms are also marked as sound acknowledged.
    /// </summary>
    private const string BackfillSql = """
        UPDATE Alarms
        SET DeviceCodeSnapshot = COALESCE(
            (SELECT DeviceCode FROM Devices WHERE Devices.Id = Alarms.DeviceId),
            DeviceCodeSnapshot)
        WHERE DeviceCodeSnapshot = '';

        UPDATE Events
        SET DeviceCodeSnapshot = (
            SELECT DeviceCode FROM Devices WHERE Devices.Id = Events.DeviceId)
        WHERE DeviceId IS NOT NULL
          AND (DeviceCodeSnapshot IS NULL OR DeviceCodeSnapshot = '');

        UPDATE Alarms
        SET SoundAcknowledged = 1
        WHERE Status = 'Processing' AND SoundAcknowledged = 0;
        """;

    public DatabaseInitializer(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        string fullPath = Path.GetFullPath(databasePath);
        // The folder is created first, because the ReadWriteCreate mode creates the file but not
        // missing folders.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        DatabasePath = fullPath;

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            DefaultTimeout = 5
        }.ToString();
    }

    public string DatabasePath { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = SchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Must run before the backfill, whose UPDATE statements name columns that older tables
        // gain only here.
        await EnsureRequiredColumnsAsync(connection, cancellationToken);

        await using (SqliteCommand backfill = connection.CreateCommand())
        {
            backfill.CommandText = BackfillSql;
            await backfill.ExecuteNonQueryAsync(cancellationToken);
        }

        await using SqliteCommand indexes = connection.CreateCommand();
        indexes.CommandText = IndexSql;
        await indexes.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Each call returns a new, unopened connection; the caller opens and disposes it.
    /// </summary>
    public SqliteConnection CreateConnection()
    {
        return new SqliteConnection(_connectionString);
    }

    private static async Task EnsureRequiredColumnsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        foreach (KeyValuePair<string, string[]> table in RequiredColumns)
        {
            // SQLite column names are case-insensitive, so a column stored as "site" counts as
            // Site and is not added again.
            HashSet<string> existing = new(StringComparer.OrdinalIgnoreCase);
            await using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = $"PRAGMA table_info({table.Key});";
                SqliteDataReader reader = await command
                    .ExecuteReaderAsync(cancellationToken);
                await using (reader)
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // Column 1 of each table_info row is the column name.
                        existing.Add(reader.GetString(1));
                    }
                }
            }

            foreach (string definition in table.Value)
            {
                // For "IoPort INTEGER NOT NULL DEFAULT 10123" the first space is at index 6,
                // giving the name "IoPort".
                var space = definition.IndexOf(' ', StringComparison.Ordinal);
                string columnName = definition[..space];
                if (existing.Contains(columnName))
                {
                    continue;
                }

                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText = $"ALTER TABLE {table.Key} ADD COLUMN {definition};";
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Opens its own connection, starts a transaction and passes both with the token to the
    /// operation. Commands the operation creates must set their Transaction to it. Any exception,
    /// including cancellation, rolls back and is rethrown; otherwise the work is committed.
    /// </summary>
    public async Task ExecuteInTransactionAsync(
        Func<SqliteConnection, SqliteTransaction, CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);

        await using SqliteConnection connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using System.Data.Common.DbTransaction transaction =
            await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            await operation(connection, (SqliteTransaction)transaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when cancellation of the caller's
            // token caused the failure.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
