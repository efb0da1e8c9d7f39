using System.Diagnostics.CodeAnalysis;

namespace Monitor.Core.StateMachine;

/// <summary>
/// Represents a three-channel tower light voltage sample in millivolts.
/// </summary>
/// <param name="RedMv">The Red channel voltage in millivolts.</param>
/// <param name="YellowMv">The Yellow channel voltage in millivolts.</param>
/// <param name="GreenMv">The Green channel voltage in millivolts.</param>
public readonly record struct VoltageSample(int RedMv, int YellowMv, int GreenMv);

/// <summary>
/// Defines the immutable threshold profile for the runtime state machine.
/// </summary>
public sealed record StateEngineOptions
{
    /// <summary>
    /// Initializes a new threshold profile.
    /// </summary>
    /// <param name="OnThresholdMv">The voltage at or above which a channel is considered ON.</param>
    /// <param name="OffThresholdMv">The voltage at or below which a channel is considered OFF.</param>
    /// <param name="StableConfirmCount">The number of samples required to confirm a state change.</param>
    public StateEngineOptions(int OnThresholdMv, int OffThresholdMv, int StableConfirmCount)
    {
        // Equal thresholds are rejected, so a gap always separates OFF from ON. With ON at 3000
        // and OFF at 1000, a reading of 2000 meets neither definition.
        if (OnThresholdMv <= OffThresholdMv)
        {
            // This check runs before the count check, so a profile that fails both reports the
            // threshold error.
            throw new ArgumentException("The ON threshold must be greater than the OFF threshold.");
        }

        // The minimum count is 1, which lets a single sample confirm a change. Zero or a negative
        // count throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(StableConfirmCount, 1, nameof(StableConfirmCount));

        // The parameters share the property names, so the properties are reached through this.
        this.OnThresholdMv = OnThresholdMv;
        this.OffThresholdMv = OffThresholdMv;
        this.StableConfirmCount = StableConfirmCount;
    }

    /// <summary>
    /// Gets the voltage at or above which a channel is considered ON.
    /// </summary>
    public int OnThresholdMv { get; }

    /// <summary>
    /// Gets the voltage at or below which a channel is considered OFF.
    /// </summary>
    public int OffThresholdMv { get; }

    /// <summary>
    /// Gets the number of samples required to confirm a state change.
    /// </summary>
    public int StableConfirmCount { get; }
}

/// <summary>
/// Represents a resolved production state together with its tower light summary bits.
/// </summary>
/// <param name="ProductionState">The resolved runtime state.</param>
/// <param name="Red">The Red summary bit.</param>
/// <param name="Yellow">The Yellow summary bit.</param>
/// <param name="Green">The Green summary bit.</param>
public readonly record struct DeviceStateResult(
    ProductionState ProductionState,
    bool Red,
    bool Yellow,
    bool Green);
