/*
 * Tests DeviceStateEngine, which turns three lamp voltages into a ProductionState. A lamp counts
 * as on above the ON threshold and as off below the OFF threshold, and keeps its level in between.
 * A new state is only reported after three matching samples, and losing IO restarts the count.
 */
using Monitor.Core.StateMachine;

namespace Monitor.Tests.Core;

public sealed class DeviceStateEngineTests
{
    /// <summary>
    /// The options are ON at 2000 mV, OFF at 1000 mV, and 3 samples needed to confirm a state.
    /// </summary>
    private static DeviceStateEngine NewEngine() => new(new StateEngineOptions(2000, 1000, 3));

    [Fact]
    public void A_lamp_state_is_reported_only_after_three_matching_samples()
    {
        var engine = NewEngine();
        // Only the first channel is above ON.
        var red = new VoltageSample(2500, 0, 0);

        Assert.Equal(ProductionState.Unknown, engine.Evaluate(red, ioOnline: true).ProductionState);
        Assert.Equal(ProductionState.Unknown, engine.Evaluate(red, ioOnline: true).ProductionState);
        var third = engine.Evaluate(red, ioOnline: true);

        // On the third matching sample the state becomes Fault, and only the first flag is set.
        Assert.Equal(new DeviceStateResult(ProductionState.Fault, true, false, false), third);
    }

    [Fact]
    public void A_reading_inside_the_band_keeps_the_lamp_level()
    {
        var engine = NewEngine();
        for (var i = 0; i < 3; i++) engine.Evaluate(new VoltageSample(0, 0, 2500), ioOnline: true);

        // 1500 mV lies between OFF (1000) and ON (2000), so green stays lit.
        var inBand = engine.Evaluate(new VoltageSample(0, 0, 1500), ioOnline: true);
        DeviceStateResult below = default;
        // 500 mV is below OFF. It takes three such samples before PowerOff is reported.
        for (var i = 0; i < 3; i++) below = engine.Evaluate(new VoltageSample(0, 0, 500), ioOnline: true);

        Assert.Equal(ProductionState.Producing, inBand.ProductionState);
        Assert.Equal(ProductionState.PowerOff, below.ProductionState);
    }

    [Fact]
    public void Two_lamps_are_an_invalid_signal_and_io_loss_starts_confirmation_over()
    {
        var engine = NewEngine();
        for (var i = 0; i < 3; i++) engine.Evaluate(new VoltageSample(2500, 2500, 0), ioOnline: true);
        // Two lamps lit, confirmed over the earlier three samples, give SignalInvalid.
        Assert.Equal(ProductionState.SignalInvalid, engine.Evaluate(new VoltageSample(2500, 2500, 0), true).ProductionState);

        // Offline IO gives Unknown at once, with every flag cleared.
        Assert.Equal(new DeviceStateResult(ProductionState.Unknown, false, false, false), engine.Evaluate(default, ioOnline: false));
        // After the loss, one sample is no longer enough to confirm a state.
        Assert.Equal(ProductionState.Unknown, engine.Evaluate(new VoltageSample(2500, 2500, 0), true).ProductionState);
    }
}
