/*
 * Runs the monitoring runtime end to end through RuntimeRig, using TasIoStandIn and KvmStandIn
 * endpoints on loopback addresses and a temporary SQLite database per test. The cases cover an
 * alarm raised, handled and recovered across restarts, an IO module lost and regained, and
 * monitoring stopped by disable and delete. They also cover the licence gate on monitoring and CSV
 * import, CSV row outcomes, and one backup and retention cycle. Most tests start a device with
 * MonitorAsync, poll with UntilDeviceAsync until its snapshot reaches the awaited state, then read
 * the database directly.
 */
using System.Text;
using Monitor.Application.Alarms;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Licensing;
using Monitor.Core.Alarms;
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Core.StateMachine;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Licensing;
using Monitor.Service.Kvm;
using Monitor.Service.Licensing;
using Monitor.Service.Maintenance;
using Monitor.Service.Runtime;
using Monitor.Service.Sessions;
using Monitor.Tests.Licensing;

namespace Monitor.Tests.Runtime;

public sealed class MonitoringRuntimeTests
{
    private const string StatusSql = "SELECT Status FROM Alarms WHERE Id = $id;";
    /// <summary>
    /// Taken once when the class loads, so bounds built from it, such as the history query's start
    /// a minute earlier, lie before events the tests record later.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;

    [Fact]
    public async Task Red_lamp_raises_one_stored_alarm_that_handling_and_lamp_off_recover_also_across_restarts()
    {
        using var db = await TempDatabase.CreateAsync();
        // The three values are the red, yellow and green inputs in millivolts. 5000 on red is
        // above the device's 3000 on-threshold, and 0 on the others is below its 1000
        // off-threshold, so only red reads on.
        await using var io = RuntimeRig.StartIo("127.0.0.21", 5000, 0, 0);
        await using var kvm = RuntimeRig.StartKvm("127.0.0.22");
        var user = await new UserRepository(db.Database).CreateOperatorAsync("op", "hash", Now);
        var store = new AlarmEventRepository(db.Database);
        var definition = RuntimeRig.Device("D1", "127.0.0.21", "127.0.0.22");
        await new DeviceRepository(db.Database).InsertAsync(definition, Now);

        await using (var rig = await RuntimeRig.StartAsync(db))
        {
            await rig.MonitorAsync(definition);
            var device = await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Fault && item.KvmStatus == KvmHealthStatus.Online);
            Assert.Equal((true, false, false, CommunicationStatus.Online), (device.RedSignal, device.YellowSignal, device.GreenSignal, device.IoStatus));
            Assert.Equal("S1 / W1 / L1", device.CurrentAlarm!.Location);
            Assert.NotNull(device.LastKvmOnlineAt);
            // Exactly one alarm is stored for the red lamp, and it is the snapshot's current
            // alarm, still New.
            var stored = Assert.Single(await store.LoadActiveAlarmsAsync());
            Assert.Equal((device.CurrentAlarm.AlarmId, AlarmStatus.New), (stored.Id, stored.Status));

            var handled = await rig.Get<IMonitoringRuntime>().StartHandlingAsync(stored.Id, user.Id.ToString(), Now);
            Assert.Equal(AlarmStatus.Processing, Assert.Single(await store.LoadActiveAlarmsAsync()).Status);
            // With red off and green on, the device returns to Producing. The alarm being handled
            // ends Recovered, while the unhandled one closed after a restart below ends
            // AutoRecovered.
            io.SetValues(0, 0, 5000);
            device = await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Producing);
            Assert.Null(device.CurrentAlarm);
            Assert.Empty(await store.LoadActiveAlarmsAsync());
            Assert.Equal("Recovered", await ScalarAsync(db, StatusSql, handled.Id));
            Assert.Contains(MonitoringRuntime.AlarmChangedEvent, rig.Events);
            Assert.Contains(MonitoringRuntime.DeviceStateChangedEvent, rig.Events);

            // Red on again raises a second alarm that is still open when this rig is disposed; the
            // next runs take it up.
            io.SetValues(5000, 0, 0);
            await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Fault);
        }

        // The red lamp stays on over a restart: the stored alarm is taken up again, not raised twice.
        var open = Assert.Single(await store.LoadActiveAlarmsAsync());
        // A new rig over the same database must adopt the open alarm as the device's current one
        // instead of raising another.
        await using (var rig = await RuntimeRig.StartAsync(db))
        {
            await rig.MonitorAsync(definition);
            var device = await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Fault);
            Assert.Equal(open.Id, device.CurrentAlarm!.AlarmId);
        }

        // Gone off while the service was down: the first state after the restart recovers it.
        io.SetValues(0, 5000, 0);
        // With only yellow on, the first state after this start is Standby, which closes the
        // carried-over alarm.
        await using (var rig = await RuntimeRig.StartAsync(db))
        {
            await rig.MonitorAsync(definition);
            var device = await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Standby);
            Assert.Null(device.CurrentAlarm);
        }

        Assert.Empty(await store.LoadActiveAlarmsAsync());
        Assert.Equal("AutoRecovered", await ScalarAsync(db, StatusSql, open.Id));
        // Two rows in all, the handled alarm and the carried-over one, show that neither restart
        // raised a duplicate.
        Assert.Equal(2L, await ScalarAsync(db, "SELECT COUNT(*) FROM Alarms;"));
    }

    [Fact]
    public async Task An_io_module_lost_and_back_is_recorded_under_communication_and_is_the_recent_event()
    {
        using var db = await TempDatabase.CreateAsync();
        // This is not disposed at scope end, because the test disposes it midway to take the
        // module off the network and later starts another on the same address.
        var io = RuntimeRig.StartIo("127.0.0.31", 0, 0, 5000);
        var definition = RuntimeRig.Device("D1", "127.0.0.31", "127.0.0.32");
        await new DeviceRepository(db.Database).InsertAsync(definition, Now);
        await using var rig = await RuntimeRig.StartAsync(db);
        await rig.MonitorAsync(definition);
        await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Producing);

        await io.DisposeAsync();

        // Losing the IO link puts the device in Unknown with the green signal false rather than
        // its last reading.
        var device = await rig.UntilDeviceAsync("D1", item => item.IoStatus == CommunicationStatus.Offline && item.ProductionState == ProductionState.Unknown);
        Assert.False(device.GreenSignal);
        Assert.NotNull(rig.Get<DeviceSessionManager>().GetSnapshot("D1")!.LastError);
        Assert.EndsWith($"{DeviceCommunicationChange.IoEventType} Online → Offline", device.RecentEvent);

        await using var back = RuntimeRig.StartIo("127.0.0.31", 0, 0, 5000);
        await rig.UntilDeviceAsync("D1", item => item.ProductionState == ProductionState.Producing);
        // Communication history from a minute before Now up to the current time, read with the
        // administrator role, holds exactly the loss and the return for D1, in time order.
        var history = await rig.Get<HistoryService>().QueryAsync(new HistoryQuery(HistoryCategory.Communication, Now.AddMinutes(-1), DateTimeOffset.Now), HistoryAccessRole.Administrator);
        Assert.Equal(["Online>Offline", "Offline>Online"], history.OrderBy(row => row.OccurredAt).Select(row => $"{row.OldValue}>{row.NewValue}"));
        Assert.All(history, row => Assert.Equal(("D1", DeviceCommunicationChange.IoEventType), (row.DeviceCode, row.EventType)));
    }

    [Fact]
    public async Task Disabling_and_deleting_stop_monitoring_and_the_io_test_reads_the_live_session()
    {
        using var db = await TempDatabase.CreateAsync();
        // Distinct values on the three inputs show that TestIoAsync reports each channel as the
        // live session reads it.
        await using var io = RuntimeRig.StartIo("127.0.0.41", 1234, 2345, 3456);
        await using var rig = await RuntimeRig.StartAsync(db);
        var devices = rig.Get<DeviceManagementService>();
        var definition = RuntimeRig.Device("D1", "127.0.0.41", "127.0.0.42");
        // CreateAsync stores the device, but with no trusted licence the rig monitors nothing, so
        // the test starts monitoring itself.
        var id = (await devices.CreateAsync(definition, Now)).Id;
        await rig.MonitorAsync(definition);
        Assert.True(await IsMonitoredAsync(rig, "D1"));
        var test = await devices.TestIoAsync(id);
        Assert.Equal((true, 1234, 2345, 3456, (string?)null), (test.Success, test.Ai1Mv, test.Ai2Mv, test.Ai3Mv, test.Error));

        // Disabling stops monitoring in all three parts, and TestIoAsync then throws.
        await devices.SetEnabledAsync(id, false, Now);
        Assert.False(await IsMonitoredAsync(rig, "D1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => devices.TestIoAsync(id));

        // Enabling again does not restart monitoring without a trusted licence, so the test starts
        // it by hand to show that deleting stops it too.
        await devices.SetEnabledAsync(id, true, Now);
        await rig.MonitorAsync(definition);
        await devices.DeleteAsync(id, Now);
        Assert.False(await IsMonitoredAsync(rig, "D1"));
    }

    [Fact]
    public async Task Without_a_licence_that_the_check_trusts_nothing_is_monitored_or_imported()
    {
        using var db = await TempDatabase.CreateAsync();
        await using var io = RuntimeRig.StartIo("127.0.0.51", 0, 0, 5000);
        await using var rig = await RuntimeRig.StartAsync(db);
        var devices = rig.Get<DeviceManagementService>();
        var id = (await devices.CreateAsync(RuntimeRig.Device("D1", "127.0.0.51", "127.0.0.52"), Now)).Id;
        Assert.False(await IsMonitoredAsync(rig, "D1"));

        // An untrusted licence at the rig's licence path moves the state from Missing to Invalid
        // after the refresh. Toggling the device afterwards still does not start monitoring.
        File.WriteAllText(rig.Get<LicenseRuntimeOptions>().LicensePath, TestLicense.SignUntrusted(TestLicense.Payload(DateTimeOffset.UtcNow)));
        await rig.Get<LicenseLifecycleCoordinator>().RefreshAsync();
        await devices.SetEnabledAsync(id, false, Now);
        await devices.SetEnabledAsync(id, true, Now);
        Assert.False(await IsMonitoredAsync(rig, "D1"));
        Assert.Equal(RuntimeLicenseState.Invalid, rig.Get<LicenseLifecycleCoordinator>().Current.State);

        // Under an invalid licence, the single CSV row is skipped rather than created or failed.
        var report = await rig.Get<DeviceCsvImportService>().ImportAsync("devices.csv", Csv("D2,S,W,L,127.0.0.53,10123,1,10,127.0.0.54,1,2,3,3000,1000"), Now);
        Assert.Equal((1, 1), (report.TotalRows, report.Skipped));
    }

    [Fact]
    public async Task Csv_import_creates_rows_fails_refused_ones_and_skips_those_beyond_capacity()
    {
        using var db = await TempDatabase.CreateAsync();
        await using var rig = await RuntimeRig.StartAsync(db);
        var devices = rig.Get<DeviceManagementService>();
        await devices.CreateAsync(RuntimeRig.Device("D0", "127.0.0.60", "127.0.0.70"), Now);
        // Capacity is fixed at three instead of coming from a licence, and the existing D0 counts
        // toward it.
        var import = new DeviceCsvImportService(rig.Get<IDeviceCsvReader>(), devices, new Capacity(3));
        // D1 succeeds; D2 is refused on IoPort; D0's code is already taken; D3 has x as
        // AiRangeMaxVolt; D4 is accepted with 10.0. D5 is skipped because D0, D1 and D4 already
        // fill the capacity. D5's extra newline adds a blank line that is not counted as a row.
        var csv = Csv(
            "D1,S,W,L,127.0.0.61,10123,1,10,127.0.0.71,1,2,3,3000,1000",
            "D2,S,W,L,127.0.0.62,502,1,10,127.0.0.72,1,2,3,3000,1000",
            "D0,S,W,L,127.0.0.63,10123,1,10,127.0.0.73,1,2,3,3000,1000",
            "D3,S,W,L,127.0.0.64,10123,1,x,127.0.0.74,1,2,3,3000,1000",
            "D4,S,W,L,127.0.0.65,10123,1,10.0,127.0.0.75,1,2,3,3000,1000",
            "D5,S,W,L,127.0.0.66,10123,1,10,127.0.0.76,1,2,3,3000,1000\n");

        var report = await import.ImportAsync("devices.csv", csv, Now);

        // The encoding is reported as UTF-8 for bytes that Encoding.UTF8.GetBytes wrote without a
        // byte order mark.
        Assert.Equal((6, 2, 3, 1, "UTF-8"), (report.TotalRows, report.Succeeded, report.Failed, report.Skipped, report.EncodingName));
        Assert.Equal("Succeeded Failed Failed Failed Succeeded Skipped", string.Join(' ', report.Rows.Select(row => row.Outcome)));
        // Row numbers count the header as row 1, so D2, the second data row, is row 3.
        Assert.Equal((3, "D2"), (report.Rows[1].RowNumber, report.Rows[1].DeviceCode));
        Assert.Contains("IoPort", report.Rows[1].Message);
        Assert.Contains("AiRangeMaxVolt", report.Rows[3].Message);
        // Failed and skipped rows add no device.
        Assert.Equal(new[] { "D0", "D1", "D4" }, (await devices.ListAsync()).Select(device => device.DeviceCode).Order());
    }

    [Fact]
    public async Task One_backup_cycle_makes_a_verified_backup_then_clears_history_past_retention()
    {
        using var db = await TempDatabase.CreateAsync();
        await new DeviceRepository(db.Database).InsertAsync(RuntimeRig.Device("D1", "127.0.0.81", "127.0.0.82"), Now);
        var store = new AlarmEventRepository(db.Database);
        // Seeds two state-change events, aged ten days and one day, on either side of the
        // seven-day span.
        foreach (var age in new[] { 10, 1 })
        {
            await store.PersistStateChangeAsync(
                new DeviceStateTransition("D1", null, ProductionState.Unknown, ProductionState.Producing, Now.AddDays(-age), default), null);
        }

        var coordinator = new BackupRetentionCoordinator(
            new SqliteDatabaseBackupService(db.Database, Path.Combine(db.Directory, "backups"), 7),
            new HistoryService(new HistoryRepository(db.Database)), new BackupRetentionOptions(TimeSpan.FromHours(2), TimeSpan.FromDays(7)));

        var result = await coordinator.RunCycleAsync(Now);

        Assert.True(result.BackupResult.Verification.IsValid);
        Assert.True(File.Exists(result.BackupResult.BackupPath));
        // Only the ten-day event is cleared and no alarm is, leaving one event row.
        Assert.Equal((0, 1), (result.HistoryClearResult.AlarmsDeleted, result.HistoryClearResult.EventsDeleted));
        Assert.Equal(1L, await ScalarAsync(db, "SELECT COUNT(*) FROM Events;"));
    }

    /// <summary>
    /// Prepends the header and ends with a newline after the last row.
    /// </summary>
    private static MemoryStream Csv(params string[] rows) => new(Encoding.UTF8.GetBytes(
        "DeviceCode,Site,Workshop,Line,IoIp,IoPort,ModbusUnitId,AiRangeMaxVolt,KvmIp,RedChannel,YellowChannel,GreenChannel,OnThresholdMv,OffThresholdMv\n"
        + string.Join("\n", rows) + "\n"));

    /// <summary>
    /// Reads whether the session manager, KVM checker and runtime snapshot each hold the device and
    /// asserts that all three agree. A start or stop that reaches only some of them fails the test.
    /// </summary>
    private static async Task<bool> IsMonitoredAsync(RuntimeRig rig, string code)
    {
        var session = rig.Get<DeviceSessionManager>().GetSnapshot(code) is not null;
        var kvm = rig.Get<KvmHealthChecker>().GetSnapshot(code) is not null;
        var runtime = (await rig.Get<IMonitoringRuntime>().GetSnapshotAsync()).Devices.Any(device => device.DeviceCode == code);
        Assert.True(session == kvm && kvm == runtime);
        return session;
    }

    /// <summary>
    /// Binds $id on every call, as the text of Guid.Empty when no id is given.
    /// </summary>
    private static async Task<object?> ScalarAsync(TempDatabase db, string sql, Guid id = default)
    {
        await using var connection = db.Database.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        return await command.ExecuteScalarAsync();
    }

    /// <summary>The capacity that the licence would give, handed in directly.</summary>
    private sealed class Capacity(int maxDevices) : IDeviceCapacityProvider
    {
        public ValueTask<int> GetMaxDevicesAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(maxDevices);
    }
}
