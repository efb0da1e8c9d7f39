/*
 * Tests DeviceRepository's rules for device codes and deletion. Codes are unique regardless of
 * case, on both insert and update. A device with no recorded state change is removed outright,
 * while one with history is kept disabled and marked deleted and still holds its code. T0, Device
 * and ChangeStateAsync are shared with the other storage tests.
 */
using Monitor.Application.Alarms;
using Monitor.Application.Devices;
using Monitor.Core.StateMachine;
using Monitor.Infrastructure.Database;

namespace Monitor.Tests.Storage;

public sealed class DeviceRepositoryTests
{
    /// <summary>
    /// Shared base instant for all storage tests.
    /// </summary>
    internal static readonly DateTimeOffset T0 = new(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);

    internal static DeviceDefinition Device(string code, int n) => new(
        code, "Site", "W1", "Line1", $"127.0.0.{n}", 10123, 1, 10.0, $"127.0.1.{n}",
        null, null, null, null, 1, 2, 3, 3500, 1500);

    /// <summary>Writes one state change, which gives the device history.</summary>
    internal static Task ChangeStateAsync(DatabaseInitializer database, string code, DateTimeOffset at) =>
        new AlarmEventRepository(database).PersistStateChangeAsync(
            new DeviceStateTransition(code, "Site/W1", ProductionState.Unknown, ProductionState.Producing, at,
                new VoltageSample(0, 0, 4000)), null);

    [Fact]
    public async Task Insert_and_update_refuse_a_code_already_taken_in_any_case()
    {
        using var temp = await TempDatabase.CreateAsync();
        var repository = new DeviceRepository(temp.Database);
        var first = await repository.InsertAsync(Device("L1-01", 2), T0);
        var second = await repository.InsertAsync(Device("L1-02", 3), T0);

        // The lower-case form of an existing code is still a conflict.
        await Assert.ThrowsAsync<DeviceCodeConflictException>(() => repository.InsertAsync(Device("l1-01", 4), T0));
        // Updating a device to another device's code is refused.
        await Assert.ThrowsAsync<DeviceCodeConflictException>(() => repository.UpdateAsync(second.Id, Device("L1-01", 3), T0));

        // An update that keeps the device's own code is allowed, so the device doesn't conflict
        // with itself.
        var updated = await repository.UpdateAsync(first.Id, Device("L1-01", 5) with { Line = "Line2" }, T0.AddHours(1));
        Assert.Equal(("Line2", "127.0.0.5", T0.AddHours(1)), (updated.Configuration.Line, updated.Configuration.IoIp, updated.UpdatedAt));
        Assert.Equal(2, (await repository.ListAsync(includeDeleted: false)).Count);
    }

    [Fact]
    public async Task Delete_removes_a_device_without_history_and_marks_one_with_history()
    {
        using var temp = await TempDatabase.CreateAsync();
        var repository = new DeviceRepository(temp.Database);
        var plain = await repository.InsertAsync(Device("L1-01", 2), T0);
        var used = await repository.InsertAsync(Device("L1-02", 3), T0);
        // This state change gives L1-02 history, which decides the delete outcome below.
        await ChangeStateAsync(temp.Database, "L1-02", T0.AddMinutes(1));

        var physical = await repository.DeleteAsync(plain.Id, T0.AddHours(1));
        var soft = await repository.DeleteAsync(used.Id, T0.AddHours(1));

        Assert.Equal(DeviceDeleteOutcome.PhysicallyDeleted, physical.Outcome);
        Assert.Null(await repository.GetAsync(plain.Id));
        // A physical delete frees the code for reuse.
        Assert.False(await repository.IsDeviceCodeInUseAsync("L1-01", null));
        Assert.Equal(DeviceDeleteOutcome.SoftDeleted, soft.Outcome);
        Assert.True(soft.Device.HasHistory);
        Assert.False(soft.Device.Enabled);
        Assert.Equal(T0.AddHours(1), soft.Device.DeletedAt);
        // A soft-deleted device keeps its code taken, and the check ignores case.
        Assert.True(await repository.IsDeviceCodeInUseAsync("l1-02", null));
        Assert.Empty(await repository.ListAsync(includeDeleted: false));
        // The soft-deleted device is listed only when deleted devices are asked for.
        Assert.Single(await repository.ListAsync(includeDeleted: true));
    }
}
