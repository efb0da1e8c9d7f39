/*
 * Immutable record of connection settings for a Modbus TCP client. The constructor checks five of
 * its seven arguments before storing anything, so every instance has a non-blank device code and
 * host, a port from 1 to 65535, the input-register function code and a positive timeout.
 */
using System;

namespace Monitor.Infrastructure.Modbus;

/// <summary>
/// TAS-IO Modbus クライアント初期化オプション。
/// SPEC：Input Registers（FC04）固定。
/// </summary>
public sealed record TasIoClientOptions
{
    public TasIoClientOptions(
        string deviceCode,
        string host,
        int port,
        byte unitId,
        ModbusFunctionCode functionCode,
        double? aiRangeMaxVolt,
        TimeSpan requestTimeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        // Both bounds are inclusive: 1 and 65535 pass, while 0 and 65536 throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);

        // SPEC：FC04 固定
        if (functionCode != ModbusFunctionCode.ReadInputRegisters)
        {
            // Any other function code is rejected, even one that is a valid Modbus code.
            throw new ArgumentOutOfRangeException(nameof(functionCode));
        }

        // A zero timeout throws, the same as a negative one.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(requestTimeout, TimeSpan.Zero);

        DeviceCode = deviceCode;
        Host = host;
        Port = port;
        // Every byte value from 0 to 255 is accepted unchecked.
        UnitId = unitId;
        FunctionCode = functionCode;
        // Null is allowed, and no range is enforced on this value.
        AiRangeMaxVolt = aiRangeMaxVolt;
        RequestTimeout = requestTimeout;
    }

    /// <summary>端末コード。</summary>
    public string DeviceCode { get; }

    /// <summary>IP アドレス（IPv4/IPv6）。</summary>
    public string Host { get; }

    /// <summary>TCP ポート番号。</summary>
    public int Port { get; }

    /// <summary>Modbus UnitId／DeviceIdentifier。</summary>
    public byte UnitId { get; }

    /// <summary>Modbus 機能コード（固定：InputRegisters）。</summary>
    public ModbusFunctionCode FunctionCode { get; }

    /// <summary>AI スケール係数。</summary>
    public double? AiRangeMaxVolt { get; }

    /// <summary>TCP 受信応答待ちタイムアウト。</summary>
    public TimeSpan RequestTimeout { get; }
}
