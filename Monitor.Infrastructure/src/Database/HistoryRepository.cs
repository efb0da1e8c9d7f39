using System.Globalization;
using Microsoft.Data.Sqlite;
using Monitor.Application.Alarms;
using Monitor.Application.History;

namespace Monitor.Infrastructure.Database;

/// <summary>
/// History is the Alarms table (each alarm one Fault row, EventType "Alarm") and the Events table,
/// whose rows take their category from EventType.
/// </summary>
public sealed class HistoryRepository(DatabaseInitializer database) : IHistoryStore
{
    private readonly DatabaseInitializer _database = database ?? throw new ArgumentNullException(nameof(database));

    private const string AlarmEventType = "Alarm";

    /// <summary>
    /// State changes and alarm handling are part of a fault's story, IO and KVM moves between
    /// Online and Offline are communication; any other type is a system event.
    /// </summary>
    private const string EventCategorySql =
        "CASE WHEN EventType IN ('ProductionStateChanged', 'AlarmHandlingStarted') THEN 'Fault' "
        + $"WHEN EventType IN ('{DeviceCommunicationChange.IoEventType}', '{DeviceCommunicationChange.KvmEventType}') THEN 'Communication' ELSE 'System' END";

    /// <summary>
    /// A null parameter means no filter. Device codes and event types match without regard to
    /// case, as device codes are unique that way.
    /// </summary>
    private static string Filter(string category, string eventType) => $"""
        ($category IS NULL OR {category} = $category)
        AND ($deviceCode IS NULL OR DeviceCodeSnapshot = $deviceCode COLLATE NOCASE)
        AND ($eventType IS NULL OR {eventType} = $eventType COLLATE NOCASE)
        """;

    private static readonly string AlarmFilter = Filter("'Fault'", $"'{AlarmEventType}'");
    private static readonly string EventFilter = Filter(EventCategorySql, "EventType");

    public async Task<IReadOnlyList<HistoryRecord>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT Id, 'Fault', DeviceCodeSnapshot, LocationSnapshot, '{AlarmEventType}', OldState, Status,
                   OccurredAt, RecoveredAt, CAST(HandledBy AS TEXT), VoltageSnapshot
            FROM Alarms WHERE OccurredAt >= $from AND OccurredAt <= $to AND {AlarmFilter}
            UNION ALL
            SELECT CAST(Id AS TEXT), {EventCategorySql}, DeviceCodeSnapshot, LocationSnapshot, EventType,
                   OldValue, NewValue, OccurredAt, NULL, OperatorId, Details
            FROM Events WHERE OccurredAt >= $from AND OccurredAt <= $to AND {EventFilter}
            ORDER BY OccurredAt DESC, Id DESC;
            """;
        AddFilters(command, query.Category, query.DeviceCode, query.EventType);
        command.Parameters.AddWithValue("$from", Format(query.From));
        command.Parameters.AddWithValue("$to", Format(query.To));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var records = new List<HistoryRecord>();
        while (await reader.ReadAsync(cancellationToken))
        {
            records.Add(new HistoryRecord(
                reader.GetString(0), Enum.Parse<HistoryCategory>(reader.GetString(1)), Text(reader, 2), Text(reader, 3),
                reader.GetString(4), Text(reader, 5), Text(reader, 6), Parse(reader.GetString(7)),
                reader.IsDBNull(8) ? null : Parse(reader.GetString(8)), Text(reader, 9), Text(reader, 10)));
        }
        return records;
    }

    public async Task<HistoryClearResult> ClearAsync(HistoryClearRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        int alarms = 0, events = 0;
        await _database.ExecuteInTransactionAsync(async (connection, transaction, token) =>
        {
            // An open alarm is kept whatever its age: the runtime still holds it and its recovery
            // updates the row, which would fail once the row is gone.
            alarms = await DeleteAsync(connection, transaction, request, $"""
                DELETE FROM Alarms WHERE OccurredAt <= $through AND {AlarmFilter}
                  AND NOT (Status IN ('New', 'Processing') AND RecoveredAt IS NULL);
                """, token);
            events = await DeleteAsync(connection, transaction, request,
                $"DELETE FROM Events WHERE OccurredAt <= $through AND {EventFilter};", token);
        }, cancellationToken);
        return new HistoryClearResult(alarms, events);
    }

    private static async Task<int> DeleteAsync(
        SqliteConnection connection, SqliteTransaction transaction, HistoryClearRequest request, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        AddFilters(command, request.Category, request.DeviceCode, request.EventType);
        command.Parameters.AddWithValue("$through", Format(request.ThroughInclusive));
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void AddFilters(SqliteCommand command, HistoryCategory? category, string? deviceCode, string? eventType)
    {
        command.Parameters.AddWithValue("$category", category?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$deviceCode", deviceCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$eventType", eventType ?? (object)DBNull.Value);
    }

    private static string Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    /// <summary>
    /// AlarmEventRepository stores UTC round-trip text, so bounds in the same form compare as text
    /// in time order.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset Parse(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
