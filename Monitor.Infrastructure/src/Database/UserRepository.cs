using System.Globalization;
using Microsoft.Data.Sqlite;
using Monitor.Application.Users;

namespace Monitor.Infrastructure.Database;

/// <summary>
/// Each call opens its own connection. Constraint errors on insert are reported as
/// InvalidOperationException with the username.
/// </summary>
public sealed class UserRepository(DatabaseInitializer database) : IUserRepository
{
    private readonly DatabaseInitializer _database = database ?? throw new ArgumentNullException(nameof(database));

    /// <summary>
    /// ReadUser reads these columns by position 0 to 4. FindByUsernameAsync adds PasswordHash at
    /// ordinal 5.
    /// </summary>
    private const string Columns = "Id, Username, Role, Enabled, CreatedAt";

    public async Task<IReadOnlyList<UserRecord>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {Columns} FROM Users ORDER BY Id;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var users = new List<UserRecord>();
        while (await reader.ReadAsync(cancellationToken)) users.Add(ReadUser(reader));
        return users;
    }

    public async Task<UserCredential?> FindByUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(username);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // NOCASE matches the unique index, so a sign-in finds the account whatever the case typed.
        command.CommandText = $"SELECT {Columns}, PasswordHash FROM Users WHERE Username = $username COLLATE NOCASE;";
        command.Parameters.AddWithValue("$username", username);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Ordinal 5 is the PasswordHash appended after Columns.
        return await reader.ReadAsync(cancellationToken) ? new UserCredential(ReadUser(reader), reader.GetString(5)) : null;
    }

    public Task<UserRecord?> FindByIdAsync(long id, CancellationToken cancellationToken = default) =>
        QuerySingleAsync($"SELECT {Columns} FROM Users WHERE Id = $id;", cancellationToken, ("$id", id));

    /// <summary>
    /// The emptiness check and the insert are one statement, so SQLite runs them in one
    /// transaction and two racing callers cannot both create an administrator.
    /// </summary>
    public Task<UserRecord?> TryCreateFirstAdministratorAsync(
        string username, string passwordHash, DateTimeOffset createdAt, CancellationToken cancellationToken = default) =>
        InsertAsync($"""
            INSERT INTO Users (Username, PasswordHash, Role, Enabled, CreatedAt)
            SELECT $username, $passwordHash, $role, 1, $createdAt
            WHERE NOT EXISTS (SELECT 1 FROM Users)
            RETURNING {Columns};
            """, username, passwordHash, UserRole.Administrator, createdAt, cancellationToken);

    /// <summary>
    /// A plain INSERT with RETURNING either yields the new row or throws, so the null-forgiving
    /// operator holds here.
    /// </summary>
    public async Task<UserRecord> CreateOperatorAsync(
        string username, string passwordHash, DateTimeOffset createdAt, CancellationToken cancellationToken = default) =>
        (await InsertAsync($"""
            INSERT INTO Users (Username, PasswordHash, Role, Enabled, CreatedAt)
            VALUES ($username, $passwordHash, $role, 1, $createdAt)
            RETURNING {Columns};
            """, username, passwordHash, UserRole.Operator, createdAt, cancellationToken))!;

    /// <summary>
    /// RETURNING gives the row as updated, or nothing when the id does not exist, which yields
    /// null.
    /// </summary>
    public Task<UserRecord?> SetEnabledAsync(long id, bool enabled, CancellationToken cancellationToken = default) =>
        QuerySingleAsync($"UPDATE Users SET Enabled = $enabled WHERE Id = $id RETURNING {Columns};",
            cancellationToken, ("$id", id), ("$enabled", enabled ? 1 : 0));

    public Task<UserRecord?> UpdatePasswordHashAsync(long id, string passwordHash, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(passwordHash);
        return QuerySingleAsync($"UPDATE Users SET PasswordHash = $passwordHash WHERE Id = $id RETURNING {Columns};",
            cancellationToken, ("$id", id), ("$passwordHash", passwordHash));
    }

    /// <summary>
    /// In the first-administrator path, a table that already has users yields no row and null, not
    /// a constraint error.
    /// </summary>
    private async Task<UserRecord?> InsertAsync(
        string sql, string username, string passwordHash, UserRole role, DateTimeOffset createdAt, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrEmpty(passwordHash);
        try
        {
            return await QuerySingleAsync(sql, cancellationToken,
                ("$username", username), ("$passwordHash", passwordHash), ("$role", role.ToString()),
                ("$createdAt", createdAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            throw new InvalidOperationException($"User {username} already exists.", exception);
        }
    }

    /// <summary>
    /// Returns the first row as a user, or null when the statement yields none (no match, or the
    /// first-administrator insert found users already).
    /// </summary>
    private async Task<UserRecord?> QuerySingleAsync(
        string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadUser(reader) : null;
    }

    /// <summary>
    /// Role is parsed by name, which matches the role.ToString() that InsertAsync writes. Any
    /// non-zero Enabled reads as true.
    /// </summary>
    private static UserRecord ReadUser(SqliteDataReader reader) => new(
        reader.GetInt64(0), reader.GetString(1), Enum.Parse<UserRole>(reader.GetString(2)),
        reader.GetInt64(3) != 0,
        DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
}
