/*
 * Immutable positional record holding one device's settings: location, Modbus IO endpoint and
 * voltage range, KVM host details, red/yellow/green channels and on/off millivolt thresholds.
 */
namespace Monitor.Application.Devices;

public sealed record DeviceDefinition(
    string DeviceCode,
    string Site,
    string Workshop,
    string Line,
    string IoIp,
    int IoPort,
    int ModbusUnitId,
    double AiRangeMaxVolt,
    string KvmIp,
    string? KvmHostName,
    string? KvmMacAddress,
    string? KvmImageVersion,
    string? KvmAppVersion,
    int RedChannel,
    int YellowChannel,
    int GreenChannel,
    int OnThresholdMv,
    int OffThresholdMv);
