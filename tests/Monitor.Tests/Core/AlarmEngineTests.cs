/*
 * Tests how AlarmEngine follows one alarm per device through OnStateChanged(device, from, to,
 * time). Entering Fault raises an alarm. Staying in Fault returns null, and entering Fault again
 * returns the same record. Leaving Fault closes the alarm as Recovered if StartHandling was called
 * on it, and as AutoRecovered otherwise. The tests also cover StartHandling's ownership rule and
 * which records the constructor accepts when restoring.
 */
using Monitor.Core.Alarms;
using Monitor.Core.StateMachine;

namespace Monitor.Tests.Core;

public sealed class AlarmEngineTests
{
    /// <summary>
    /// A fixed UTC instant, so OccurredAt, HandledAt and RecoveredAt can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Entering_fault_raises_one_alarm_and_reentering_keeps_the_first_fault_time()
    {
        var engine = new AlarmEngine();

        var raised = engine.OnStateChanged("D1", ProductionState.Producing, ProductionState.Fault, T0);
        // Fault to Fault raises nothing. The lowercase "d1" names the same device as "D1".
        Assert.Null(engine.OnStateChanged("d1", ProductionState.Fault, ProductionState.Fault, T0.AddMinutes(1)));
        // Standby to Fault while the alarm is still open returns the same record. Its OccurredAt
        // stays T0, not T0 plus 2 minutes.
        var again = engine.OnStateChanged("d1", ProductionState.Standby, ProductionState.Fault, T0.AddMinutes(2));

        Assert.NotNull(raised);
        Assert.Equal(AlarmStatus.New, raised.Status);
        Assert.Same(raised, again);
        Assert.Equal(T0, again!.OccurredAt);
        Assert.Single(engine.GetActiveAlarms());
    }

    [Fact]
    public void Leaving_fault_recovers_a_handled_alarm_and_auto_recovers_an_unhandled_one()
    {
        var engine = new AlarmEngine();
        var handled = engine.OnStateChanged("D1", ProductionState.Producing, ProductionState.Fault, T0)!;
        engine.OnStateChanged("D2", ProductionState.Producing, ProductionState.Fault, T0);
        // Only D1 is taken over, by user "7".
        engine.StartHandling(handled.Id, "7", T0.AddMinutes(1));

        var recovered = engine.OnStateChanged("D1", ProductionState.Fault, ProductionState.Producing, T0.AddMinutes(5))!;
        // D2 was never handled, so it closes as AutoRecovered. Leaving Fault for Standby counts as
        // leaving, just as Producing does.
        var autoRecovered = engine.OnStateChanged("D2", ProductionState.Fault, ProductionState.Standby, T0.AddMinutes(5))!;

        Assert.Equal((AlarmStatus.Recovered, T0.AddMinutes(5)), (recovered.Status, recovered.RecoveredAt!.Value));
        Assert.Equal(AlarmStatus.AutoRecovered, autoRecovered.Status);
        Assert.Empty(engine.GetActiveAlarms());
    }

    [Fact]
    public void A_second_operator_cannot_take_over_a_handled_alarm_but_the_first_may_repeat()
    {
        var engine = new AlarmEngine();
        var alarm = engine.OnStateChanged("D1", ProductionState.Producing, ProductionState.Fault, T0)!;

        var first = engine.StartHandling(alarm.Id, "7", T0.AddMinutes(1));
        // The same user may call again. HandledAt keeps the first time, T0 plus 1 minute, not T0
        // plus 2.
        var repeat = engine.StartHandling(alarm.Id, "7", T0.AddMinutes(2));

        Assert.Equal((AlarmStatus.Processing, "7", true), (first.Status, first.HandledBy, first.SoundAcknowledged));
        Assert.Equal(T0.AddMinutes(1), repeat.HandledAt);
        // A different user is refused once the alarm is being handled. An unknown id throws
        // KeyNotFoundException.
        Assert.Throws<InvalidOperationException>(() => engine.StartHandling(alarm.Id, "8", T0.AddMinutes(3)));
        Assert.Throws<KeyNotFoundException>(() => engine.StartHandling(Guid.NewGuid(), "7", T0));
    }

    [Fact]
    public void Restoring_refuses_inactive_alarms_and_two_alarms_for_one_device()
    {
        var active = new AlarmRecord(Guid.NewGuid(), "D1", AlarmStatus.New, T0, null, null, null);

        // Only active alarms can be restored; a Recovered record is refused.
        Assert.Throws<ArgumentException>(() => new AlarmEngine([active with { Status = AlarmStatus.Recovered }]));
        // "d1" and "D1" are one device, so two open alarms for it are refused.
        Assert.Throws<ArgumentException>(() => new AlarmEngine([active, active with { Id = Guid.NewGuid(), DeviceCode = "d1" }]));
        // The restored alarm is returned as the same instance when D1 enters Fault again.
        Assert.Same(active, new AlarmEngine([active]).OnStateChanged("D1", ProductionState.Producing, ProductionState.Fault, T0));
    }
}
