/*
 * Turns three lamp voltage readings into a debounced production state. Each Evaluate call applies
 * per-channel hysteresis, maps the on/off combination to a candidate state and counts consecutive
 * identical candidates. The reported state and lamp flags change only after StableConfirmCount
 * equal candidates in a row. Losing IO, or the first online sample after that, clears all state,
 * so results start again from Unknown. The instance keeps mutable state across calls.
 */
namespace Monitor.Core.StateMachine;

public sealed class DeviceStateEngine(StateEngineOptions options)
{
    private readonly StateEngineOptions _options = options;
    private ProductionState _candidate;
    /// <summary>
    /// Length of the current run of equal candidates.
    /// </summary>
    private int _candidateCount;
    private ProductionState _stableState;
    /// <summary>
    /// Latest hysteresis outputs, fed back as the previous value on the next call.
    /// </summary>
    private bool _red;
    private bool _yellow;
    private bool _green;
    /// <summary>
    /// Lamp flags from the last confirmed sample, returned together with the stable state.
    /// </summary>
    private bool _confirmedRed;
    private bool _confirmedYellow;
    private bool _confirmedGreen;
    /// <summary>
    /// Starts false, so the first online call also resets.
    /// </summary>
    private bool _wasIoOnline;

    public DeviceStateResult Evaluate(VoltageSample sample, bool ioOnline)
    {
        if (!ioOnline)
        {
            ResetConfirmation();
            _wasIoOnline = false;
            return new DeviceStateResult(ProductionState.Unknown, false, false, false);
        }

        // Clears levels left from before the outage so they don't steer hysteresis or
        // confirmation.
        if (!_wasIoOnline)
        {
            ResetConfirmation();
            _wasIoOnline = true;
        }

        var red = ApplyHysteresis(sample.RedMv, _red);
        var yellow = ApplyHysteresis(sample.YellowMv, _yellow);
        var green = ApplyHysteresis(sample.GreenMv, _green);
        _red = red;
        _yellow = yellow;
        _green = green;
        var candidate = Map(red, yellow, green);
        // After a reset the candidate is Unknown, which Map never returns, so the first sample
        // always starts a new run at 1.
        if (candidate == _candidate)
        {
            _candidateCount++;
        }
        else
        {
            _candidate = candidate;
            _candidateCount = 1;
        }

        // With StableConfirmCount 3, three Fault samples confirm Fault on the third call, and the
        // first two still report the previous stable state.
        if (_candidateCount >= _options.StableConfirmCount)
        {
            _stableState = candidate;
            _confirmedRed = red;
            _confirmedYellow = yellow;
            _confirmedGreen = green;
        }

        return new DeviceStateResult(_stableState, _confirmedRed, _confirmedYellow, _confirmedGreen);
    }

    private void ResetConfirmation()
    {
        _candidate = ProductionState.Unknown;
        _candidateCount = 0;
        _stableState = ProductionState.Unknown;
        _red = false;
        _yellow = false;
        _green = false;
        _confirmedRed = false;
        _confirmedYellow = false;
        _confirmedGreen = false;
    }

    /// <summary>
    /// Both thresholds are inclusive; between them the previous output is kept. With On 3000 and
    /// Off 1000, 2000 mV keeps the old value, 3000 gives true and 1000 gives false.
    /// </summary>
    private bool ApplyHysteresis(int millivolts, bool previous)
    {
        if (millivolts >= _options.OnThresholdMv)
        {
            return true;
        }

        if (millivolts <= _options.OffThresholdMv)
        {
            return false;
        }

        return previous;
    }

    /// <summary>
    /// More than one lamp lit gives SignalInvalid, and no lamp lit gives PowerOff.
    /// </summary>
    private static ProductionState Map(bool red, bool yellow, bool green)
    {
        var activeCount = (red ? 1 : 0) + (yellow ? 1 : 0) + (green ? 1 : 0);
        if (activeCount > 1)
        {
            return ProductionState.SignalInvalid;
        }

        if (red)
        {
            return ProductionState.Fault;
        }

        if (yellow)
        {
            return ProductionState.Standby;
        }

        return green ? ProductionState.Producing : ProductionState.PowerOff;
    }
}
