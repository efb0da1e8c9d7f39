/*
 * Tests HistoryService queries, CSV export and clearing over a fixed seed. The seed has an alarm
 * on L1-01 that is raised, handled and recovered, one state change on L1-02, and one system event
 * with no device. Operators may query fault history within a span of at most seven days, and only
 * administrators may read system events, export or clear. Clearing removes old rows per table but
 * leaves open alarms in place.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Monitor.Application.History;
using Monitor.Core.Alarms;
using Monitor.Core.StateMachine;
using Monitor.Infrastructure.Database;
using static Monitor.Tests.Storage.AlarmEventRepositoryTests;
using static Monitor.Tests.Storage.DeviceRepositoryTests;

namespace Monitor.Tests.Storage;

public sealed class HistoryStorageTests
{
    /// <summary>
    /// L1-01: alarm at T0 (handled, recovered at T0+5m) with its three events; L1-02: one state
    /// change at T0+10m; one system event at T0+20m.
    /// </summary>
    private static async Task<HistoryService> SeedAsync(DatabaseInitializer database)
    {
        var repository = new AlarmEventRepository(database);
        var (alarm, userId) = await RaiseAlarmAsync(database, "L1-01");
        var handled = alarm with { Status = AlarmStatus.Processing, HandledAt = T0.AddMinutes(1), HandledBy = userId };
        // Handling the alarm adds one event, so together with its two transitions L1-01 ends up
        // with three.
        await repository.PersistAlarmHandlingAsync(handled);
        await repository.PersistStateChangeAsync(Transition("L1-01", ProductionState.Fault, ProductionState.Producing, T0.AddMinutes(5)),
            handled with { Status = AlarmStatus.Recovered, RecoveredAt = T0.AddMinutes(5) });
        await new DeviceRepository(database).InsertAsync(Device("L1-02", 3), T0);
        await ChangeStateAsync(database, "L1-02", T0.AddMinutes(10));
        await using var connection = database.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // The system event is written with plain SQL and no device code. Its time uses the
        // round-trip "O" format, which keeps the offset.
        command.CommandText = "INSERT INTO Events (EventType, OccurredAt) VALUES ('ServiceStarted', $at);";
        command.Parameters.AddWithValue("$at", T0.AddMinutes(20).ToString("O"));
        await command.ExecuteNonQueryAsync();
        return new HistoryService(new HistoryRepository(database));
    }

    [Fact]
    public async Task Operator_sees_fault_history_newest_first_within_seven_days()
    {
        using var temp = await TempDatabase.CreateAsync();
        var history = await SeedAsync(temp.Database);
        var local = TimeSpan.FromHours(8);
        // From is T0 shown at +08:00. It is the same instant as T0, so the range still covers the
        // whole seed.
        var query = new HistoryQuery(HistoryCategory.Fault, T0.ToOffset(local), T0.AddDays(1));

        var rows = await history.QueryAsync(query, HistoryAccessRole.Operator);

        // Five rows: L1-01's three events, its alarm row and L1-02's one change. The system event
        // falls outside the Fault category.
        Assert.Equal(5, rows.Count);
        Assert.Equal(rows.OrderByDescending(static row => row.OccurredAt), rows);
        // L1-02's change at T0+10m is the newest row.
        Assert.Equal("L1-02", rows[0].DeviceCode);
        var alarm = Assert.Single(rows, static row => row.EventType == "Alarm");
        Assert.Equal(("L1-01", "Producing", "Recovered", T0.AddMinutes(5), "1"),
            (alarm.DeviceCode, alarm.OldValue, alarm.NewValue, alarm.EndedAt, alarm.OperatorId));
        // Filters are trimmed and compared without case, and they match L1-01's two transitions.
        Assert.Equal(2, (await history.QueryAsync(query with { DeviceCode = " l1-01 ", EventType = "productionstatechanged" }, HistoryAccessRole.Operator)).Count);
        Assert.Single(await history.QueryAsync(query with { Category = HistoryCategory.System }, HistoryAccessRole.Administrator));
        // When From and To are equal, the row at exactly that instant is still returned, so both
        // bounds are inclusive.
        Assert.Single(await history.QueryAsync(query with { From = T0.AddMinutes(10), To = T0.AddMinutes(10) }, HistoryAccessRole.Operator));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => history.QueryAsync(query with { Category = HistoryCategory.System }, HistoryAccessRole.Operator));
        // T0 to T0+7d+1s is one second longer than seven days, so the range is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => history.QueryAsync(query with { To = T0.AddDays(7).AddSeconds(1) }, HistoryAccessRole.Operator));
    }

    [Fact]
    public async Task Csv_export_is_for_administrators_and_quotes_commas_and_quotes()
    {
        using var temp = await TempDatabase.CreateAsync();
        var history = await SeedAsync(temp.Database);

        var csv = Encoding.UTF8.GetString(await history.ExportCsvAsync(
            new HistoryQuery(HistoryCategory.Fault, T0, T0.AddDays(1), "L1-01", "Alarm"), HistoryAccessRole.Administrator));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => history.ExportCsvAsync(
            new HistoryQuery(HistoryCategory.Fault, T0, T0.AddDays(1)), HistoryAccessRole.Operator));

        // A leading UTF-8 byte-order mark is stripped before the text is split into lines.
        var lines = csv.TrimStart('\uFEFF').Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        // The field with a comma is quoted, and the quotes inside it are doubled.
        Assert.StartsWith("Fault,L1-01,\"Site, \"\"W1\"\"\",Alarm,Producing,Recovered,", lines[1]);
    }

    [Fact]
    public async Task Clear_counts_rows_of_each_table_and_keeps_open_alarms()
    {
        using var temp = await TempDatabase.CreateAsync();
        var history = await SeedAsync(temp.Database);
        // L1-03's alarm stays open, with its transition at T0.
        await RaiseAlarmAsync(temp.Database, "L1-03");

        // Clearing by device before T0+15m touches only L1-02's one state change.
        var byDevice = await history.ClearAsync(new HistoryClearRequest(T0.AddMinutes(15), DeviceCode: "L1-02"), HistoryAccessRole.Administrator);
        var rest = await history.ClearAsync(new HistoryClearRequest(T0.AddMinutes(15), HistoryCategory.Fault), HistoryAccessRole.Administrator);

        Assert.Equal(new HistoryClearResult(0, 1), byDevice);
        // The fault clear removes L1-01's closed alarm and four events. L1-03's alarm survives
        // because it is still open.
        Assert.Equal(new HistoryClearResult(1, 4), rest);
        Assert.Single(await new AlarmEventRepository(temp.Database).LoadActiveAlarmsAsync());
        var left = await history.QueryAsync(new HistoryQuery(HistoryCategory.System, T0, T0.AddDays(1)), HistoryAccessRole.Administrator);
        // Only the system event at T0+20m is left, since it lies after the cutoff.
        Assert.Equal("ServiceStarted", Assert.Single(left).EventType);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => history.ClearAsync(new HistoryClearRequest(T0), HistoryAccessRole.Operator));
    }
}
