namespace Monitor.Core.Models;

/// <summary>
/// Represents a raw tower light sample in millivolts read from a TAS-IO module.
/// </summary>
/// <param name="Ai1Mv">The TAS-IO channel-1 register voltage in millivolts.</param>
/// <param name="Ai2Mv">The TAS-IO channel-2 register voltage in millivolts.</param>
/// <param name="Ai3Mv">The TAS-IO channel-3 register voltage in millivolts.</param>
/// <param name="Timestamp">The sample timestamp.</param>
public readonly record struct TasIoVoltageSample(
    ushort Ai1Mv,
    ushort Ai2Mv,
    ushort Ai3Mv,
    DateTimeOffset Timestamp);
