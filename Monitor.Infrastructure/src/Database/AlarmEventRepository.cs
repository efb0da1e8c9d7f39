/*
 * Stores device production-state changes, communication changes and the start of alarm handling in
 * SQLite, and reads the still-active alarms back. Each write method first checks its arguments,
 * then hands one callback to _database.ExecuteInTransactionAsync. Inside that callback every
 * command is bound to the same connection and transaction: the device id is resolved, the Alarms
 * row is inserted or updated, and an Events row is appended. Timestamps are stored as UTC
 * round-trip "O" strings and alarm ids as "D" Guid strings, and the read paths parse exactly those
 * formats.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Monitor.Application.Alarms;
using Monitor.Core.Alarms;
using Monitor.Core.StateMachine;

namespace Monitor.Infrastructure.Database;

/// <summary>
/// Implements IAlarmEventStore. The injected database is the only state, and every helper below is
/// static and takes the connection and transaction explicitly.
/// </summary>
public sealed class AlarmEventRepository : IAlarmEventStore
{
    /// <summary>
    /// Supplies connections for reads and runs the transactional write callbacks. It is never null
    /// after construction.
    /// </summary>
    private readonly DatabaseInitializer _database;

    public AlarmEventRepository(DatabaseInitializer database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// If old and new states are equal, this completes without touching the database. Otherwise an
    /// alarm is inserted when entering Fault or recovered when leaving it, and a
    /// "ProductionStateChanged" event with the voltage snapshot as JSON Details is always appended.
    /// </summary>
    public Task PersistStateChangeAsync(
        DeviceStateTransition transition,
        AlarmRecord? alarm,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transition);
        ArgumentException.ThrowIfNullOrWhiteSpace(transition.DeviceCode);
        // Example: Running to Running returns a completed task at once. Passing an alarm with it
        // throws, so an unchanged state can never mutate an alarm.
        if (transition.OldState == transition.NewState)
        {
            if (alarm is not null) throw new ArgumentException("An unchanged state cannot mutate an alarm.", nameof(alarm));
            return Task.CompletedTask;
        }

        // Validation runs before the transaction is requested, so argument errors surface before
        // any database call.
        ValidateAlarmTransition(transition, alarm);
        return _database.ExecuteInTransactionAsync(async (connection, transaction, token) =>
        {
            // The lookup comes first, so an unknown, disabled or deleted device throws before any
            // alarm or event row is written.
            long deviceId = await GetDeviceIdAsync(connection, transaction, transition.DeviceCode, token);
            if (alarm is not null)
            {
                // ValidateAlarmTransition allows a non-null alarm only on a fault boundary, so a
                // NewState other than Fault here can only mean leaving Fault.
                if (transition.NewState == ProductionState.Fault)
                    await InsertAlarmAsync(connection, transaction, deviceId, transition, alarm, token);
                else
                    await RecoverAlarmAsync(connection, transaction, transition, alarm, token);
            }

            // The event row is written after the alarm change. OperatorId is null because state
            // changes carry no operator.
            await InsertEventAsync(connection, transaction, deviceId, transition.DeviceCode,
                transition.LocationSnapshot, "ProductionStateChanged",
                transition.OldState.ToString(), transition.NewState.ToString(), null,
                transition.OccurredAt,
                JsonSerializer.Serialize(transition.VoltageSnapshot), token);
        }, cancellationToken);
    }

    /// <summary>
    /// Records a communication event using the change's own EventType, OldValue and NewValue.
    /// Details is null, and only the change object itself is null-checked.
    /// </summary>
    public Task PersistCommunicationChangeAsync(
        DeviceCommunicationChange change,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The device id is awaited inside the argument list, so a missing device throws before the
        // insert runs.
        return _database.ExecuteInTransactionAsync(async (connection, transaction, token) =>
            await InsertEventAsync(connection, transaction,
                await GetDeviceIdAsync(connection, transaction, change.DeviceCode, token),
                change.DeviceCode, change.LocationSnapshot, change.EventType,
                change.OldValue, change.NewValue, null, change.OccurredAt, null, token),
            cancellationToken);
    }

    /// <summary>
    /// Moves an alarm from New to Processing for one operator. Calling it again for the same
    /// operator is tolerated.
    /// </summary>
    public Task PersistAlarmHandlingAsync(
        AlarmRecord alarm,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(alarm);
        // The caller must already have set the in-memory alarm to Processing with HandledAt and
        // HandledBy. Those values are written as they are.
        if (alarm.Status != AlarmStatus.Processing || alarm.HandledAt is null || alarm.HandledBy is null)
        {
            throw new ArgumentException("The alarm must be in Processing state with handler details.", nameof(alarm));
        }

        return _database.ExecuteInTransactionAsync(async (connection, transaction, token) =>
        {
            // The stored row is read inside the same transaction, so the status checks below see
            // the state the update will act on.
            var persisted = await ReadAlarmContextAsync(connection, transaction, alarm.Id, token);
            // Already Processing: a different handler, compared case-insensitively, throws. The
            // same handler only gets SoundAcknowledged set if needed.
            if (persisted.Status == AlarmStatus.Processing)
            {
                if (!string.Equals(persisted.HandledBy, alarm.HandledBy, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The alarm is already handled by another operator.");
                if (!persisted.SoundAcknowledged)
                {
                    await using var acknowledge = connection.CreateCommand();
                    acknowledge.Transaction = transaction;
                    acknowledge.CommandText =
                        "UPDATE Alarms SET SoundAcknowledged = 1 WHERE Id = $id;";
                    acknowledge.Parameters.AddWithValue("$id", alarm.Id.ToString("D"));
                    await acknowledge.ExecuteNonQueryAsync(token);
                }
                // Returning here means a repeated call by the same operator writes no second
                // AlarmHandlingStarted event.
                return;
            }

            // Only New may start handling. Recovered, AutoRecovered or any other stored status
            // throws.
            if (persisted.Status != AlarmStatus.New)
                throw new InvalidOperationException($"Alarm status {persisted.Status} cannot start handling.");

            // The WHERE clause repeats the New and not-recovered checks. If the row changed after
            // the read, zero rows match and the check below throws.
            await using (var acknowledge = connection.CreateCommand())
            {
                acknowledge.Transaction = transaction;
                acknowledge.CommandText =
                    """
                    UPDATE Alarms
                    SET Status = $status, HandledAt = $handledAt, HandledBy = $handledBy,
                        SoundAcknowledged = 1
                    WHERE Id = $id AND Status = 'New' AND RecoveredAt IS NULL;
                    """;
                acknowledge.Parameters.AddWithValue("$status", alarm.Status.ToString());
                acknowledge.Parameters.AddWithValue("$handledAt", FormatTimestamp(alarm.HandledAt.Value));
                acknowledge.Parameters.AddWithValue("$handledBy", alarm.HandledBy);
                acknowledge.Parameters.AddWithValue("$id", alarm.Id.ToString("D"));
                int changed = await acknowledge.ExecuteNonQueryAsync(token);
                if (changed != 1)
                    throw new InvalidOperationException("The alarm changed while handling was being persisted.");
            }

            // The event records the New to Processing step with the handler as OperatorId and
            // HandledAt as its time.
            await InsertEventAsync(connection, transaction, persisted.DeviceId, persisted.DeviceCode,
                persisted.Location, "AlarmHandlingStarted", AlarmStatus.New.ToString(),
                AlarmStatus.Processing.ToString(), alarm.HandledBy, alarm.HandledAt.Value, null, token);
        }, cancellationToken);
    }

    /// <summary>
    /// Opens its own connection without a transaction. Returns New or Processing alarms that have
    /// no RecoveredAt, or an empty list when none match.
    /// </summary>
    public async Task<IReadOnlyList<AlarmRecord>> LoadActiveAlarmsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Because FormatTimestamp always writes UTC with a fixed-width "O" layout, ordering by the
        // OccurredAt text matches chronological order. Id breaks ties.
        command.CommandText =
            """
            SELECT Id, DeviceCodeSnapshot, Status, OccurredAt, HandledAt, HandledBy,
                   RecoveredAt, SoundAcknowledged
            FROM Alarms
            WHERE Status IN ('New', 'Processing') AND RecoveredAt IS NULL
            ORDER BY OccurredAt, Id;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var alarms = new List<AlarmRecord>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Status text is parsed case-sensitively, so an unknown stored value throws. HandledBy
            // goes through Convert.ToString, so a non-text stored value still becomes a string.
            alarms.Add(new AlarmRecord(
                Guid.Parse(reader.GetString(0)), reader.GetString(1),
                Enum.Parse<AlarmStatus>(reader.GetString(2), false), ParseTimestamp(reader.GetString(3)),
                reader.IsDBNull(4) ? null : ParseTimestamp(reader.GetString(4)),
                reader.IsDBNull(5) ? null : Convert.ToString(reader.GetValue(5), CultureInfo.InvariantCulture),
                reader.IsDBNull(6) ? null : ParseTimestamp(reader.GetString(6)))
            {
                // The flag is stored as an integer, and any nonzero value reads as true.
                SoundAcknowledged = reader.GetInt64(7) != 0
            });
        }
        return alarms;
    }

    /// <summary>
    /// Enforces which transitions may carry an alarm. Running to Fault needs a New alarm; Fault to
    /// Idle needs a Recovered or AutoRecovered alarm; Running to Idle needs no alarm. Equal states
    /// never reach here.
    /// </summary>
    private static void ValidateAlarmTransition(DeviceStateTransition transition, AlarmRecord? alarm)
    {
        bool enteringFault = transition.OldState != ProductionState.Fault &&
                             transition.NewState == ProductionState.Fault;
        bool leavingFault = transition.OldState == ProductionState.Fault &&
                            transition.NewState != ProductionState.Fault;
        if (!enteringFault && !leavingFault)
        {
            if (alarm is not null) throw new ArgumentException("Only fault boundary transitions can mutate an alarm.", nameof(alarm));
            return;
        }
        if (alarm is null) throw new ArgumentException("A fault boundary transition requires an alarm.", nameof(alarm));
        // Device codes are compared case-insensitively, matching the comparison used for handlers.
        if (!string.Equals(alarm.DeviceCode, transition.DeviceCode, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The alarm device does not match the transition device.", nameof(alarm));
        if (enteringFault && alarm.Status != AlarmStatus.New) throw new ArgumentException("Entering Fault requires a New alarm.", nameof(alarm));
        // Leaving Fault requires an alarm already marked Recovered or AutoRecovered in memory; the
        // database row is then moved to that status by RecoverAlarmAsync.
        if (leavingFault && alarm.Status is not (AlarmStatus.Recovered or AlarmStatus.AutoRecovered))
            throw new ArgumentException("Leaving Fault requires a recovered alarm.", nameof(alarm));
    }

    /// <summary>
    /// Returns the Id of the enabled, non-deleted device with this code. SQLite integers come back
    /// as long, and a missing row yields null, which fails the pattern and throws
    /// KeyNotFoundException.
    /// </summary>
    private static async Task<long> GetDeviceIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string deviceCode,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT Id FROM Devices
            WHERE DeviceCode = $deviceCode AND Enabled = 1 AND DeletedAt IS NULL;
            """;
        command.Parameters.AddWithValue("$deviceCode", deviceCode);
        if (await command.ExecuteScalarAsync(cancellationToken) is not long id)
            throw new KeyNotFoundException($"Enabled device {deviceCode} was not found.");
        return id;
    }

    /// <summary>
    /// Inserts a fresh alarm with the handling and recovery columns NULL and SoundAcknowledged 0.
    /// OccurredAt comes from the alarm, while device code, location, old state and voltage come
    /// from the transition.
    /// </summary>
    private static async Task InsertAlarmAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long deviceId,
        DeviceStateTransition transition,
        AlarmRecord alarm,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO Alarms (
                Id, DeviceId, DeviceCodeSnapshot, LocationSnapshot, Status, OccurredAt,
                HandledAt, HandledBy, RecoveredAt, OldState, RecoveredState,
                VoltageSnapshot, SoundAcknowledged)
            VALUES (
                $id, $deviceId, $deviceCode, $location, $status, $occurredAt,
                NULL, NULL, NULL, $oldState, NULL, $voltage, 0);
            """;
        command.Parameters.AddWithValue("$id", alarm.Id.ToString("D"));
        command.Parameters.AddWithValue("$deviceId", deviceId);
        command.Parameters.AddWithValue("$deviceCode", transition.DeviceCode);
        // A null location becomes DBNull.Value, so the column receives SQL NULL.
        command.Parameters.AddWithValue("$location", transition.LocationSnapshot ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$status", alarm.Status.ToString());
        command.Parameters.AddWithValue("$occurredAt", FormatTimestamp(alarm.OccurredAt));
        command.Parameters.AddWithValue("$oldState", transition.OldState.ToString());
        command.Parameters.AddWithValue("$voltage", JsonSerializer.Serialize(transition.VoltageSnapshot));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Closes an active alarm by writing its recovered status, time and the production state it
    /// recovered to. Exactly one row must change.
    /// </summary>
    private static async Task RecoverAlarmAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DeviceStateTransition transition,
        AlarmRecord alarm,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The WHERE clause also requires a matching device code and an active status. Example: an
        // alarm already Recovered matches zero rows, so changed is 0 and the method throws.
        command.CommandText =
            """
            UPDATE Alarms
            SET Status = $status, RecoveredAt = $recoveredAt,
                RecoveredState = $recoveredState
            WHERE Id = $id AND DeviceCodeSnapshot = $deviceCode
              AND Status IN ('New', 'Processing') AND RecoveredAt IS NULL;
            """;
        command.Parameters.AddWithValue("$status", alarm.Status.ToString());
        // RecoveredAt is assumed set for a Recovered or AutoRecovered alarm; if it is null this throws
        // and the transaction is rolled back.
        command.Parameters.AddWithValue("$recoveredAt", FormatTimestamp(alarm.RecoveredAt!.Value));
        command.Parameters.AddWithValue("$recoveredState", transition.NewState.ToString());
        command.Parameters.AddWithValue("$id", alarm.Id.ToString("D"));
        command.Parameters.AddWithValue("$deviceCode", transition.DeviceCode);
        int changed = await command.ExecuteNonQueryAsync(cancellationToken);
        if (changed != 1) throw new InvalidOperationException("The active alarm was not found or had already changed.");
    }

    /// <summary>
    /// Shared writer for every Events row. Each optional value is turned into DBNull.Value when
    /// null, so the column receives SQL NULL.
    /// </summary>
    private static async Task InsertEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long deviceId,
        string deviceCode,
        string? location,
        string eventType,
        string? oldValue,
        string? newValue,
        string? operatorId,
        DateTimeOffset occurredAt,
        string? details,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO Events (
                DeviceId, DeviceCodeSnapshot, LocationSnapshot, EventType,
                OldValue, NewValue, OperatorId, OccurredAt, Details)
            VALUES (
                $deviceId, $deviceCode, $location, $eventType,
                $oldValue, $newValue, $operatorId, $occurredAt, $details);
            """;
        command.Parameters.AddWithValue("$deviceId", deviceId);
        command.Parameters.AddWithValue("$deviceCode", deviceCode);
        command.Parameters.AddWithValue("$location", location ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$oldValue", oldValue ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$newValue", newValue ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$operatorId", operatorId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$occurredAt", FormatTimestamp(occurredAt));
        command.Parameters.AddWithValue("$details", details ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Holds only the Alarms columns needed to decide and log the start of handling.
    /// </summary>
    private sealed record PersistedAlarmContext(
        long DeviceId,
        string DeviceCode,
        string? Location,
        AlarmStatus Status,
        string? HandledBy,
        bool SoundAcknowledged);

    /// <summary>
    /// Throws KeyNotFoundException when no row has this Id. Status is parsed case-sensitively, as
    /// in LoadActiveAlarmsAsync.
    /// </summary>
    private static async Task<PersistedAlarmContext> ReadAlarmContextAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid alarmId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT DeviceId, DeviceCodeSnapshot, LocationSnapshot, Status, HandledBy,
                   SoundAcknowledged
            FROM Alarms WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$id", alarmId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new KeyNotFoundException($"Alarm {alarmId} was not found.");
        return new PersistedAlarmContext(
            reader.GetInt64(0), reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            Enum.Parse<AlarmStatus>(reader.GetString(3), false),
            reader.IsDBNull(4) ? null : Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture),
            reader.GetInt64(5) != 0);
    }

    /// <summary>
    /// Converts to UTC first, so an instant given with a +02:00 offset is stored with +00:00. The
    /// same instant then always yields the same text.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the "O" layout written by FormatTimestamp. RoundtripKind keeps the stored
    /// offset.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) => DateTimeOffset.ParseExact(
        value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
