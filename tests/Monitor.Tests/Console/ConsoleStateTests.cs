/*
 * Exercises the console's view-model states without a UI: dashboard counting, filtering, sorting
 * and capping; alarm-centre ordering, duration labels and handling updates; alarm-sound
 * acknowledgement and mute; history query building; and how delete and import results update the
 * device list.
 */
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Console;
using Monitor.Console.ViewModels;
using Monitor.Core.Alarms;
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Core.StateMachine;

namespace Monitor.Tests.Console;

public sealed class ConsoleStateTests
{
    /// <summary>
    /// A fixed clock keeps duration labels and query ranges exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

    private static DashboardDevice Device(
        string number,
        ProductionState state,
        CommunicationStatus io = CommunicationStatus.Online,
        string workshop = "WS1",
        string line = "L1") =>
        new(number, "Site", workshop, line, state, io, KvmHealthStatus.Online, false, false, false,
            null, null, null, null, null);

    private static AlarmCenterItem Alarm(string device, int minutesAgo, AlarmStatus status = AlarmStatus.New) =>
        new(Guid.NewGuid(), device, "Site / WS1", status, Now.AddMinutes(-minutesAgo), null, null, true, false);

    private static DeviceRecord Record(long id, string code) =>
        new(id, new DeviceDefinition(code, "S", "W", "L", "127.0.0.2", 10123, 1, 10, "127.0.0.3",
            null, null, null, null, 1, 2, 3, 3500, 1500), true, Now, Now, null);

    [Fact]
    public void Dashboard_counts_cover_every_device_and_filters_narrow_the_view()
    {
        var state = new DashboardState(
        [
            Device("D3", ProductionState.Fault),
            Device("d1", ProductionState.Producing, workshop: "WS2"),
            Device("D2", ProductionState.Fault, CommunicationStatus.Offline),
            Device("D4", ProductionState.SignalInvalid, line: "L2"),
            Device("D5", ProductionState.Unknown)
        ], Now);

        // The statistics cover all five devices and are asserted again after filtering below, so
        // they never follow the visible subset.
        Assert.Equal(new DashboardStatistics(5, 1, 0, 1, 0, 1), state.Statistics);
        Assert.Equal(DashboardCategory.Unknown, state.Devices[4].Category);
        // The default order is by device number ignoring case, so d1 comes first.
        Assert.Equal(["d1", "D2", "D3", "D4", "D5"], state.VisibleDevices.Select(device => device.DeviceNumber));

        state.SetCategoryFilter(DashboardCategory.Fault);
        // D2 is also Fault but has Offline IO, and it drops out of the Fault category, so lost
        // communication places a device in another category.
        Assert.Equal(["D3"], state.VisibleDevices.Select(device => device.DeviceNumber));

        state.ClearFilters();
        // Workshop and line filters are trimmed, ignore case and combine: only D4 is in both WS1
        // and L2.
        state.SetWorkshopFilter(" ws1 ");
        state.SetLineFilter("l2");
        Assert.Equal(["D4"], state.VisibleDevices.Select(device => device.DeviceNumber));

        state.ClearFilters();
        state.SetSearchText(" D ");
        state.SetSort(DashboardSort.StateThenDeviceNumber);
        // After ClearFilters the trimmed search " D " matches all five devices, so only the sort
        // order changes.
        Assert.Equal(["D3", "d1", "D2", "D4", "D5"], state.VisibleDevices.Select(device => device.DeviceNumber));
        Assert.Equal(new DashboardStatistics(5, 1, 0, 1, 0, 1), state.Statistics);
    }

    [Fact]
    public void Dashboard_caps_the_screen_and_keeps_the_selection_by_device_number()
    {
        var state = new DashboardState(
            Enumerable.Range(1, 73).Select(index => Device($"D{index:00}", ProductionState.Standby)), Now);
        // Only 50 devices are shown; the remaining 73 - 50 = 23 are reported as overflow.
        Assert.Equal(50, state.VisibleDevices.Count);
        Assert.Equal(23, state.OverflowCount);

        state.SelectDevice(state.Devices[0]);
        // The selection follows the device number across refreshes ignoring case, so d01 stands in
        // for the selected D01 and shows its new Fault state.
        state.ReplaceDevices([Device("d01", ProductionState.Fault)], Now);
        Assert.Equal(ProductionState.Fault, state.SelectedDevice?.ProductionState);

        // When the selected device is missing from the new list, the details panel closes.
        state.ReplaceDevices([Device("D02", ProductionState.Fault)], Now);
        Assert.False(state.IsDetailsOpen);
    }

    [Fact]
    public void Alarm_centre_lists_newest_first_and_refuses_a_recovered_alarm()
    {
        var older = Alarm("B", 125);
        var tieB = Alarm("b2", 1);
        var tieA = Alarm("A1", 1);
        var state = new AlarmCenterState([older, tieB, tieA], Now);

        // Newest first; A1 and b2 share a start time and are ordered by device name ignoring case.
        Assert.Equal([tieA.AlarmId, tieB.AlarmId, older.AlarmId], state.Items.Select(item => item.AlarmId));
        Assert.Equal("2时5分", state.Items[2].DurationLabel);
        Assert.Equal("1分", state.Items[0].DurationLabel);

        Assert.Throws<ArgumentException>(() =>
            state.ReplaceActiveAlarms([Alarm("C", 0, AlarmStatus.Recovered)], Now));
        // The rejected replacement leaves the earlier three alarms in place.
        Assert.Equal(3, state.ActiveCount);
    }

    [Fact]
    public void Alarm_centre_handling_replaces_only_a_listed_alarm_with_its_processing_state()
    {
        var alarm = Alarm("A", 5);
        var state = new AlarmCenterState([alarm, Alarm("B", 10)], Now);
        var processing = alarm with { Status = AlarmStatus.Processing, HandledBy = "7", HandledAt = Now };

        state.ApplyHandlingResult(processing, Now.AddSeconds(30));

        // Items[0] is A, raised 5 minutes ago, ahead of B at 10 minutes.
        Assert.True(state.Items[0].IsProcessing);
        Assert.False(state.Items[0].CanStartHandling);
        // At 5 minutes 30 seconds the label still shows 5 minutes, so partial minutes are dropped.
        Assert.Equal("5分", state.Items[0].DurationLabel);
        // A result that is not Processing is rejected, and so is one for an alarm that is not in
        // the list.
        Assert.Throws<ArgumentException>(() => state.ApplyHandlingResult(alarm, Now));
        Assert.Throws<KeyNotFoundException>(() =>
            state.ApplyHandlingResult(Alarm("C", 1, AlarmStatus.Processing), Now));
    }

    [Fact]
    public void Sound_plays_until_every_required_alarm_is_acknowledged_or_muted()
    {
        var first = Alarm("A", 1);
        // B needs no sound, so only the first alarm can keep the sound playing.
        var quiet = Alarm("B", 1) with { SoundRequired = false };
        var sound = new ConsoleSoundState(initiallyMuted: false);

        sound.ReplaceActiveAlarms([first, quiet]);
        Assert.True(sound.ShouldPlayAlarmSound);

        sound.AcknowledgeAlarm(first.AlarmId);
        Assert.False(sound.ShouldPlayAlarmSound);

        // The service's value wins at the next refresh, and a gone alarm cannot be acknowledged.
        sound.ReplaceActiveAlarms([first]);
        Assert.True(sound.ShouldPlayAlarmSound);
        // Global mute silences even a required alarm that has not been acknowledged.
        sound.SetGlobalMute(true);
        Assert.False(sound.ShouldPlayAlarmSound);
        sound.ReplaceActiveAlarms([]);
        Assert.Throws<KeyNotFoundException>(() => sound.AcknowledgeAlarm(first.AlarmId));
    }

    [Fact]
    public void History_query_spans_the_chosen_days_with_blank_filters_dropped()
    {
        var state = new HistoryState { RangeDays = 3 };
        state.SelectCategory(HistoryCategory.Communication);

        var query = state.BuildQuery(Now, " D1 ", "  ");

        // The range starts 3 days before Now, the device filter is trimmed and the blank filter
        // becomes null.
        Assert.Equal(new HistoryQuery(HistoryCategory.Communication, Now.AddDays(-3), Now, "D1", null), query);
        Assert.Equal("通信异常", state.CategoryLabel);
        state.RangeDays = 2;
        // A 2-day range is accepted by the setter but rejected when the query is built.
        Assert.Throws<InvalidOperationException>(() => state.BuildQuery(Now, null, null));
    }

    [Fact]
    public void A_physical_delete_removes_the_device_and_a_soft_delete_keeps_it_selected()
    {
        var state = new DeviceManagementState([Record(1, "B"), Record(2, "a")]);
        state.Select(1);

        // A physical delete removes B from the list and clears the selection.
        state.ApplyDelete(new DeviceDeleteResult(DeviceDeleteOutcome.PhysicallyDeleted, Record(1, "B")));
        Assert.Null(state.SelectedDevice);
        Assert.Equal([2L], state.Items.Select(item => item.Id));

        var disabled = Record(2, "a") with { Enabled = false, HasHistory = true };
        // SelectedDevice is null before this call, so a soft delete selects the device it disabled
        // and keeps it in the list.
        state.ApplyDelete(new DeviceDeleteResult(DeviceDeleteOutcome.SoftDeleted, disabled));
        Assert.Equal("已停用", state.SelectedDevice?.StatusLabel);
        Assert.Single(state.Items);
    }

    [Fact]
    public void An_import_merges_only_the_succeeded_rows_and_reports_every_row()
    {
        var state = new DeviceManagementState([Record(1, "B")]);
        var report = new DeviceImportReport(3, 1, 1, 1, "UTF-8",
        [
            new DeviceImportRowResult(2, "A", DeviceImportRowOutcome.Succeeded, Record(5, "A"), null),
            new DeviceImportRowResult(3, "C", DeviceImportRowOutcome.Failed, Record(6, "C"), "冲突"),
            new DeviceImportRowResult(4, null, DeviceImportRowOutcome.Skipped, null, "超出授权")
        ]);

        // Only row 2 succeeded, so record A is merged and the failed row's record C is not; the
        // list comes out sorted by code.
        state.ApplyImport(report);

        Assert.Equal(["A", "B"], state.Items.Select(item => item.DeviceCode));
        Assert.Equal(["成功", "失败", "跳过"], state.ImportRows.Select(row => row.OutcomeLabel));
        // The skipped row has no device code and shows a placeholder instead.
        Assert.Equal("--", state.ImportRows[2].DeviceCodeLabel);
        Assert.Equal("共3行 · 成功1 · 失败1 · 跳过1 · UTF-8", state.ImportSummary);
    }
}
