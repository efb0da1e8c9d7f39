namespace Monitor.Core.Models;

/// <summary>
/// Represents startup configuration for a field device.
/// </summary>
public sealed record DeviceConfig
{
    /// <summary>
    /// Initializes a new device configuration.
    /// </summary>
    /// <param name="deviceCode">The unique device identifier.</param>
    /// <param name="ioIp">The IP address of the TAS-IO module.</param>
    /// <param name="ioPort">The TCP port used for Modbus Polling.</param>
    /// <param name="modbusUnitId">The Modbus slave unit identifier.</param>
    /// <param name="functionCode">The Modbus read Function Code, which must be 0x03 or 0x04.</param>
    /// <param name="enabled">Whether the device participates in runtime Polling.</param>
    /// <param name="aiRangeMaxVolt">
    /// Optional TAS-IO full-scale AI input range in volts. Leave it empty or omitted when not needed.
    /// </param>
    public DeviceConfig(
        string deviceCode,
        string ioIp,
        int ioPort,
        byte modbusUnitId,
        byte functionCode,
        bool enabled,
        double? aiRangeMaxVolt = null)
    {
        // Null, empty or whitespace-only text is rejected for both the code and the address. The
        // address format itself is not checked here.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode, nameof(deviceCode));
        ArgumentException.ThrowIfNullOrWhiteSpace(ioIp, nameof(ioIp));
        // The port must lie in the TCP range 1 to 65535, so 0 is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(ioPort, 1, nameof(ioPort));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(ioPort, 65535, nameof(ioPort));
        // 0x03 reads holding registers and 0x04 reads input registers. Every other code throws.
        if (functionCode is not (0x03 or 0x04))
        {
            throw new ArgumentOutOfRangeException(nameof(functionCode));
        }

        DeviceCode = deviceCode;
        IoIp = ioIp;
        IoPort = ioPort;
        // Any byte value is accepted as the unit identifier.
        ModbusUnitId = modbusUnitId;
        FunctionCode = functionCode;
        Enabled = enabled;
        // Null means no full-scale range is given. A supplied value is stored without any range
        // check.
        AiRangeMaxVolt = aiRangeMaxVolt;
    }

    /// <summary>
    /// Gets the unique device identifier.
    /// </summary>
    public string DeviceCode { get; init; }

    /// <summary>
    /// Gets the IP address of the TAS-IO module.
    /// </summary>
    public string IoIp { get; init; }

    /// <summary>
    /// Gets the TCP port used for Modbus Polling.
    /// </summary>
    public int IoPort { get; init; }

    /// <summary>
    /// Gets the Modbus slave unit identifier.
    /// </summary>
    public byte ModbusUnitId { get; init; }

    /// <summary>
    /// Gets the Modbus read Function Code, which must be 0x03 or 0x04.
    /// </summary>
    public byte FunctionCode { get; init; }

    /// <summary>
    /// Gets whether the device participates in runtime Polling.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Gets the optional TAS-IO full-scale AI input range in volts.
    /// </summary>
    public double? AiRangeMaxVolt { get; init; }
}
