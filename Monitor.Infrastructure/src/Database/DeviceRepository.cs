/*
 * Stores monitored devices in SQLite and reads them back as DeviceRecord objects. Each public
 * method opens its own connection from the injected DatabaseInitializer and runs parameterised
 * SQL. Every read goes through the shared SelectColumns list and ReadDevice, which depend on the
 * same column order. Timestamps are kept as round-trip text through Format and Parse. Deletion
 * runs in one transaction: a device that Alarms or Events rows reference is only soft-deleted, and
 * any other device is removed outright.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Monitor.Application.Devices;

namespace Monitor.Infrastructure.Database;

public sealed class DeviceRepository(DatabaseInitializer database) : IDeviceRepository
{
    /// <summary>
    /// The constructor rejects a null initializer, so every later method can call CreateConnection
    /// without a check.
    /// </summary>
    private readonly DatabaseInitializer _database = database ?? throw new ArgumentNullException(nameof(database));

    /// <summary>
    /// ReadDevice reads these columns by position 0 to 23, so adding or reordering a column here
    /// shifts every ordinal after it. The last column, HasHistory, is 1 when at least one Alarms or
    /// Events row points at the device.
    /// </summary>
    private const string SelectColumns = """
        Id, DeviceCode, Site, Workshop, Line, IoIp, IoPort, ModbusUnitId,
        AiRangeMaxVolt, KvmIp, KvmHostName, KvmMacAddress, KvmImageVersion,
        KvmAppVersion, RedChannel, YellowChannel, GreenChannel, OnThresholdMv,
        OffThresholdMv, Enabled, CreatedAt, UpdatedAt, DeletedAt,
        (EXISTS(SELECT 1 FROM Alarms WHERE Alarms.DeviceId = Devices.Id)
            OR EXISTS(SELECT 1 FROM Events WHERE Events.DeviceId = Devices.Id)) AS HasHistory
        """;

    public async Task<IReadOnlyList<DeviceRecord>> ListAsync(bool includeDeleted, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // When $includeDeleted is 1 the OR passes every row, including soft-deleted ones.
        // Otherwise only rows with a null DeletedAt remain. COLLATE NOCASE keeps codes that differ
        // only in letter case next to each other.
        command.CommandText = $"""
            SELECT {SelectColumns}
            FROM Devices
            WHERE $includeDeleted = 1 OR DeletedAt IS NULL
            ORDER BY DeviceCode COLLATE NOCASE;
            """;
        // The flag is bound as 1 or 0 so it can be compared with the literal 1 in the WHERE
        // clause.
        command.Parameters.AddWithValue("$includeDeleted", includeDeleted ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var devices = new List<DeviceRecord>();
        while (await reader.ReadAsync(cancellationToken)) devices.Add(ReadDevice(reader));
        return devices;
    }

    /// <summary>
    /// Returns null when no row has this id. Soft-deleted rows are still returned, because the
    /// private overload does not filter on DeletedAt.
    /// </summary>
    public async Task<DeviceRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return await GetAsync(connection, null, id, cancellationToken);
    }

    /// <summary>
    /// Matches codes case-insensitively and also counts soft-deleted rows. excludingId skips one
    /// row, so an update can keep its own code. For example, device 7 checking "plc-01" against its
    /// own "PLC-01" with excludingId 7 gets false.
    /// </summary>
    public async Task<bool> IsDeviceCodeInUseAsync(string deviceCode, long? excludingId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS(
                SELECT 1 FROM Devices
                WHERE DeviceCode = $deviceCode COLLATE NOCASE
                  AND ($excludingId IS NULL OR Id <> $excludingId));
            """;
        command.Parameters.AddWithValue("$deviceCode", deviceCode);
        // Binding DBNull makes "$excludingId IS NULL" true, which disables the id filter.
        command.Parameters.AddWithValue("$excludingId", excludingId.HasValue ? excludingId.Value : DBNull.Value);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // SELECT EXISTS yields the integer 0 or 1, and the scalar is converted and compared with
        // 1.
        return Convert.ToInt64(result, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// New rows always get FunctionCode 4 and Enabled 1, and CreatedAt equals UpdatedAt. The
    /// returned record is built from the arguments and the RETURNING id; the row is not read back.
    /// </summary>
    public async Task<DeviceRecord> InsertAsync(DeviceDefinition definition, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO Devices (
                DeviceCode, Site, Workshop, Line, IoIp, IoPort, ModbusUnitId,
                FunctionCode, AiRangeMaxVolt, KvmIp, KvmHostName, KvmMacAddress,
                KvmImageVersion, KvmAppVersion, RedChannel, YellowChannel,
                GreenChannel, OnThresholdMv, OffThresholdMv, Enabled, CreatedAt, UpdatedAt)
            VALUES (
                $deviceCode, $site, $workshop, $line, $ioIp, $ioPort, $modbusUnitId,
                4, $aiRangeMaxVolt, $kvmIp, $kvmHostName, $kvmMacAddress,
                $kvmImageVersion, $kvmAppVersion, $redChannel, $yellowChannel,
                $greenChannel, $onThresholdMv, $offThresholdMv, 1, $createdAt, $updatedAt)
            RETURNING Id;
            """;
        AddDefinitionParameters(command, definition);
        command.Parameters.AddWithValue("$createdAt", Format(now));
        command.Parameters.AddWithValue("$updatedAt", Format(now));
        // Any SQLITE_CONSTRAINT failure is reported as a device-code conflict, not only a
        // duplicate code.
        try
        {
            var id = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            return new DeviceRecord(id, definition, true, now, now, null);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            throw new DeviceCodeConflictException(definition.DeviceCode);
        }
    }

    /// <summary>
    /// Rewrites the definition columns and UpdatedAt only. Enabled, CreatedAt and DeletedAt keep
    /// their stored values. A soft-deleted row matches nothing and is reported as not found.
    /// </summary>
    public async Task<DeviceRecord> UpdateAsync(long id, DeviceDefinition definition, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Devices SET
                DeviceCode = $deviceCode, Site = $site, Workshop = $workshop, Line = $line,
                IoIp = $ioIp, IoPort = $ioPort, ModbusUnitId = $modbusUnitId,
                FunctionCode = 4, AiRangeMaxVolt = $aiRangeMaxVolt, KvmIp = $kvmIp,
                KvmHostName = $kvmHostName, KvmMacAddress = $kvmMacAddress,
                KvmImageVersion = $kvmImageVersion, KvmAppVersion = $kvmAppVersion,
                RedChannel = $redChannel, YellowChannel = $yellowChannel,
                GreenChannel = $greenChannel, OnThresholdMv = $onThresholdMv,
                OffThresholdMv = $offThresholdMv, UpdatedAt = $updatedAt
            WHERE Id = $id AND DeletedAt IS NULL;
            """;
        AddDefinitionParameters(command, definition);
        command.Parameters.AddWithValue("$updatedAt", Format(now));
        command.Parameters.AddWithValue("$id", id);
        try
        {
            var affected = await command.ExecuteNonQueryAsync(cancellationToken);
            // DeviceNotFoundException is not a SqliteException, so the catch filter below lets it
            // pass unchanged.
            if (affected == 0) throw new DeviceNotFoundException(id);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            throw new DeviceCodeConflictException(definition.DeviceCode);
        }
        // The row is read back on the same connection so the result carries stored values such as
        // CreatedAt and HasHistory. It was just updated, so the result is not null.
        return (await GetAsync(connection, null, id, cancellationToken))!;
    }

    /// <summary>
    /// Like UpdateAsync, this touches only non-deleted rows; a soft-deleted or missing id throws
    /// DeviceNotFoundException.
    /// </summary>
    public async Task<DeviceRecord> SetEnabledAsync(long id, bool enabled, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Devices SET Enabled = $enabled, UpdatedAt = $updatedAt
            WHERE Id = $id AND DeletedAt IS NULL;
            """;
        command.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        command.Parameters.AddWithValue("$updatedAt", Format(now));
        command.Parameters.AddWithValue("$id", id);
        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        if (affected == 0) throw new DeviceNotFoundException(id);
        return (await GetAsync(connection, null, id, cancellationToken))!;
    }

    public async Task<DeviceDeleteResult> DeleteAsync(long id, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        // The existence check, the history probe and the delete or update all run in one
        // transaction, so they see the same state.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // The private GetAsync does not filter on DeletedAt, so a device already marked deleted is
        // refused here as not found; its first DeletedAt and UpdatedAt stay.
        var current = await GetAsync(connection, transaction, id, cancellationToken);
        if (current is null || current.DeletedAt is not null) throw new DeviceNotFoundException(id);
        await using var history = connection.CreateCommand();
        history.Transaction = transaction;
        history.CommandText = """
            SELECT EXISTS(SELECT 1 FROM Alarms WHERE DeviceId = $id)
                OR EXISTS(SELECT 1 FROM Events WHERE DeviceId = $id);
            """;
        history.Parameters.AddWithValue("$id", id);
        // This is the same Alarms or Events test that SelectColumns exposes as HasHistory.
        var hasHistory = Convert.ToInt64(await history.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) == 1;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$id", id);
        // With no referencing history rows, the row is removed outright. The record returned is
        // the snapshot read before the delete.
        if (!hasHistory)
        {
            command.CommandText = "DELETE FROM Devices WHERE Id = $id;";
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new DeviceDeleteResult(DeviceDeleteOutcome.PhysicallyDeleted, current);
        }
        // A device with history is kept but disabled. UpdatedAt and DeletedAt get the same
        // timestamp.
        command.CommandText = """
            UPDATE Devices
            SET Enabled = 0, UpdatedAt = $updatedAt, DeletedAt = $deletedAt
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$updatedAt", Format(now));
        command.Parameters.AddWithValue("$deletedAt", Format(now));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The row is re-read inside the transaction before commit, so the result shows Enabled
        // false and the new DeletedAt.
        var deleted = await GetAsync(connection, transaction, id, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new DeviceDeleteResult(DeviceDeleteOutcome.SoftDeleted, deleted!);
    }

    /// <summary>
    /// Callers pass the open transaction when one exists, because Microsoft.Data.Sqlite requires
    /// commands on that connection to carry it. Pass null otherwise.
    /// </summary>
    private static async Task<DeviceRecord?> GetAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        long id,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT {SelectColumns} FROM Devices WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadDevice(reader) : null;
    }

    /// <summary>
    /// Ordinals follow SelectColumns. A NULL AiRangeMaxVolt becomes 0, and columns 10 to 13 may be
    /// null. Enabled counts as true only when it stores 1, so 0 gives false. A NULL DeletedAt stays
    /// null; any other value is parsed as a timestamp.
    /// </summary>
    private static DeviceRecord ReadDevice(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        new DeviceDefinition(
            reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5),
            reader.GetInt32(6), reader.GetInt32(7), reader.IsDBNull(8) ? 0 : reader.GetDouble(8), reader.GetString(9),
            GetNullableString(reader, 10), GetNullableString(reader, 11), GetNullableString(reader, 12), GetNullableString(reader, 13),
            reader.GetInt32(14), reader.GetInt32(15), reader.GetInt32(16), reader.GetInt32(17), reader.GetInt32(18)),
        reader.GetInt64(19) == 1, Parse(reader.GetString(20)), Parse(reader.GetString(21)),
        reader.IsDBNull(22) ? null : Parse(reader.GetString(22)))
    {
        // HasHistory is set after construction from the computed column at position 23.
        HasHistory = reader.GetInt64(23) == 1
    };

    /// <summary>
    /// Both the INSERT and the UPDATE use these parameter names, so a renamed placeholder must
    /// change in both statements and here. Only the four optional KVM strings go through DbValue.
    /// </summary>
    private static void AddDefinitionParameters(SqliteCommand command, DeviceDefinition definition)
    {
        command.Parameters.AddWithValue("$deviceCode", definition.DeviceCode);
        command.Parameters.AddWithValue("$site", definition.Site);
        command.Parameters.AddWithValue("$workshop", definition.Workshop);
        command.Parameters.AddWithValue("$line", definition.Line);
        command.Parameters.AddWithValue("$ioIp", definition.IoIp);
        command.Parameters.AddWithValue("$ioPort", definition.IoPort);
        command.Parameters.AddWithValue("$modbusUnitId", definition.ModbusUnitId);
        command.Parameters.AddWithValue("$aiRangeMaxVolt", definition.AiRangeMaxVolt);
        command.Parameters.AddWithValue("$kvmIp", definition.KvmIp);
        command.Parameters.AddWithValue("$kvmHostName", DbValue(definition.KvmHostName));
        command.Parameters.AddWithValue("$kvmMacAddress", DbValue(definition.KvmMacAddress));
        command.Parameters.AddWithValue("$kvmImageVersion", DbValue(definition.KvmImageVersion));
        command.Parameters.AddWithValue("$kvmAppVersion", DbValue(definition.KvmAppVersion));
        command.Parameters.AddWithValue("$redChannel", definition.RedChannel);
        command.Parameters.AddWithValue("$yellowChannel", definition.YellowChannel);
        command.Parameters.AddWithValue("$greenChannel", definition.GreenChannel);
        command.Parameters.AddWithValue("$onThresholdMv", definition.OnThresholdMv);
        command.Parameters.AddWithValue("$offThresholdMv", definition.OffThresholdMv);
    }

    /// <summary>
    /// A null string is bound as DBNull so the column stores SQL NULL.
    /// </summary>
    private static object DbValue(string? value) => value is null ? DBNull.Value : value;
    private static string? GetNullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    /// <summary>
    /// The "O" format writes the offset and seven fractional-second digits. Parse can then restore
    /// the exact value.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind reads the offset back as Format wrote it.
    /// </summary>
    private static DateTimeOffset Parse(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
