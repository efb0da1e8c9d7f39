/*
 * Tests how AlarmEventRepository stores a device's state changes together with the alarm attached
 * to them, and which alarms it reloads as active. RaiseAlarmAsync stores a device, an operator and
 * a Producing-to-Fault transition with a New alarm at T0. Later steps handle that alarm and then
 * recover it, and HistoryStorageTests reuses the same helpers to seed its data. The second test
 * shows that an invalid fault transition throws and leaves neither an alarm nor any history.
 */
using Monitor.Application.Alarms;
using Monitor.Core.Alarms;
using Monitor.Core.StateMachine;
using Monitor.Infrastructure.Database;
using static Monitor.Tests.Storage.DeviceRepositoryTests;

namespace Monitor.Tests.Storage;

public sealed class AlarmEventRepositoryTests
{
    /// <summary>
    /// The site name holds a comma and quotes, which the CSV export test relies on to check
    /// quoting.
    /// </summary>
    internal static DeviceStateTransition Transition(string code, ProductionState from, ProductionState to, DateTimeOffset at) =>
        new(code, "Site, \"W1\"", from, to, at, new VoltageSample(4000, 0, 0));

    /// <summary>Stores a device with one alarm raised at T0 and returns the alarm and its handler's user id.</summary>
    internal static async Task<(AlarmRecord Alarm, string UserId)> RaiseAlarmAsync(DatabaseInitializer database, string code)
    {
        await new DeviceRepository(database).InsertAsync(Device(code, 2), T0);
        // The operator's name is built from the device code, so several alarms can be raised in
        // one database without a duplicate username.
        var user = await new UserRepository(database).CreateOperatorAsync($"op-{code}", "hash", T0);
        var alarm = new AlarmRecord(Guid.NewGuid(), code, AlarmStatus.New, T0, null, null, null);
        await new AlarmEventRepository(database).PersistStateChangeAsync(
            Transition(code, ProductionState.Producing, ProductionState.Fault, T0), alarm);
        // The id is returned as a string because HandledBy holds a string.
        return (alarm, user.Id.ToString());
    }

    [Fact]
    public async Task Alarm_is_raised_handled_and_recovered_and_reloads_while_open()
    {
        using var temp = await TempDatabase.CreateAsync();
        var repository = new AlarmEventRepository(temp.Database);
        var (alarm, userId) = await RaiseAlarmAsync(temp.Database, "L1-01");

        var loaded = Assert.Single(await repository.LoadActiveAlarmsAsync());
        Assert.Equal(alarm, loaded);

        var handled = alarm with { Status = AlarmStatus.Processing, HandledAt = T0.AddMinutes(1), HandledBy = userId };
        await repository.PersistAlarmHandlingAsync(handled);
        // Storing the same handling a second time is accepted.
        await repository.PersistAlarmHandlingAsync(handled);
        // A handler id that matches no stored user is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.PersistAlarmHandlingAsync(handled with { HandledBy = "999" }));
        // The reloaded alarm comes back with SoundAcknowledged set, although the record that was
        // stored had it unset.
        Assert.Equal(handled with { SoundAcknowledged = true }, Assert.Single(await repository.LoadActiveAlarmsAsync()));

        // The transition back to Producing, carrying an AutoRecovered alarm, closes it, so it is
        // no longer loaded as active.
        await repository.PersistStateChangeAsync(
            Transition("L1-01", ProductionState.Fault, ProductionState.Producing, T0.AddMinutes(5)),
            handled with { Status = AlarmStatus.AutoRecovered, RecoveredAt = T0.AddMinutes(5) });
        Assert.Empty(await repository.LoadActiveAlarmsAsync());
    }

    [Fact]
    public async Task A_fault_boundary_without_an_alarm_or_an_unknown_device_writes_nothing()
    {
        using var temp = await TempDatabase.CreateAsync();
        var repository = new AlarmEventRepository(temp.Database);
        await new DeviceRepository(temp.Database).InsertAsync(Device("L1-01", 2), T0);
        var alarm = new AlarmRecord(Guid.NewGuid(), "L1-09", AlarmStatus.New, T0, null, null, null);

        // A transition into Fault with no alarm is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.PersistStateChangeAsync(
            Transition("L1-01", ProductionState.Producing, ProductionState.Fault, T0), null));
        // L1-09 was never stored, so the alarm's device lookup fails.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => repository.PersistStateChangeAsync(
            Transition("L1-09", ProductionState.Producing, ProductionState.Fault, T0), alarm));

        Assert.Empty(await repository.LoadActiveAlarmsAsync());
        // HasHistory still being false shows that neither failed call wrote an event.
        Assert.False((await new DeviceRepository(temp.Database).ListAsync(false))[0].HasHistory);
    }
}
