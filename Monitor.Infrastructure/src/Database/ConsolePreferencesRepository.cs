/*
 * Keeps the console startup mode as one row in the Settings table under a fixed key. Reading opens
 * its own connection and falls back to Focus when the row is missing or its text names no member.
 * Writing first checks the mode, then upserts its upper-cased name and a UTC timestamp inside a
 * transaction run by DatabaseInitializer.
 */
using Microsoft.Data.Sqlite;
using Monitor.Application.Settings;

namespace Monitor.Infrastructure.Database;

public sealed class ConsolePreferencesRepository : IConsolePreferencesRepository
{
    private const string StartupModeKey = "ConsoleStartupMode";

    private readonly DatabaseInitializer _database;

    public ConsolePreferencesRepository(DatabaseInitializer database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public async Task<ConsolePreferences> GetAsync(
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT Value FROM Settings WHERE Key = $key;
            """;
        command.Parameters.AddWithValue("$key", StartupModeKey);

        // A missing row makes ExecuteScalarAsync return null, and the "as string" cast also yields
        // null for a non-text value, so both cases reach Parse as null and become Focus.
        string? value =
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            as string;

        return new ConsolePreferences(Parse(value));
    }

    public async Task SetStartupModeAsync(
        ConsoleStartupMode startupMode,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default)
    {
        // A cast such as (ConsoleStartupMode)99 passes the type check but is not a defined member,
        // so it is rejected here and never stored.
        if (!Enum.IsDefined(startupMode))
        {
            throw new ArgumentOutOfRangeException(nameof(startupMode));
        }

        await _database.ExecuteInTransactionAsync(async (connection, transaction, token) =>
        {
            await using SqliteCommand command = connection.CreateCommand();
            // The command must be enlisted in the transaction explicitly, because the connection
            // already has one open.
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO Settings (Key, Value, UpdatedAt)
                VALUES ($key, $value, $updatedAt)
                ON CONFLICT(Key) DO UPDATE SET
                    Value = excluded.Value,
                    UpdatedAt = excluded.UpdatedAt;
                """;
            command.Parameters.AddWithValue("$key", StartupModeKey);
            // The stored text is upper-case, but Parse reads it with ignoreCase, so the round trip
            // still works.
            command.Parameters.AddWithValue(
                "$value",
                startupMode.ToString().ToUpperInvariant());
            command.Parameters.AddWithValue(
                "$updatedAt",
                updatedAt.ToUniversalTime().ToString(
                    "O",
                    System.Globalization.CultureInfo.InvariantCulture));

            await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown, empty or null text, and numeric strings that name no member, all map to Focus.
    /// </summary>
    private static ConsoleStartupMode Parse(string? value)
    {
        return Enum.TryParse(value, ignoreCase: true, out ConsoleStartupMode mode)
            && Enum.IsDefined(mode)
                ? mode
                : ConsoleStartupMode.Focus;
    }
}
