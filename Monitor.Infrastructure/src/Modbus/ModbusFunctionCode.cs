namespace Monitor.Infrastructure.Modbus;

/// <summary>
/// Byte-backed so that DeviceConfig.FunctionCode casts straight to it.
/// </summary>
public enum ModbusFunctionCode : byte
{
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04
}
