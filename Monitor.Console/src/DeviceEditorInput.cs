/*
 * Holds a device's settings as mutable properties that an editor can bind to. New devices start
 * from the defaults below, while From copies an existing record's configuration and id.
 * ToDefinition turns the current values back into a DeviceDefinition, which does not include
 * DeviceId.
 */
using System;
using Monitor.Application.Devices;

namespace Monitor.Console;

public sealed class DeviceEditorInput
{
    /// <summary>
    /// Null for input made by CreateNew; From sets it to the record's Id.
    /// </summary>
    public long? DeviceId { get; set; }
    public string DeviceCode { get; set; } = string.Empty;
    public string Site { get; set; } = string.Empty;
    public string Workshop { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string IoIp { get; set; } = string.Empty;
    /// <summary>
    /// These initial values only matter for CreateNew, because From overwrites every one of them.
    /// </summary>
    public int IoPort { get; set; } = 10123;
    public int ModbusUnitId { get; set; } = 1;
    public double AiRangeMaxVolt { get; set; } = 10;
    public string KvmIp { get; set; } = string.Empty;
    public string? KvmHostName { get; set; }
    public string? KvmMacAddress { get; set; }
    public string? KvmImageVersion { get; set; }
    public string? KvmAppVersion { get; set; }
    public int RedChannel { get; set; } = 1;
    public int YellowChannel { get; set; } = 2;
    public int GreenChannel { get; set; } = 3;
    public int OnThresholdMv { get; set; } = 3500;
    public int OffThresholdMv { get; set; } = 1500;

    public static DeviceEditorInput CreateNew() => new();

    public static DeviceEditorInput From(DeviceRecord device)
    {
        // Checked before reading Configuration, so a null record fails with ArgumentNullException
        // rather than NullReferenceException.
        ArgumentNullException.ThrowIfNull(device);
        var value = device.Configuration;
        return new()
        {
            DeviceId = device.Id,
            DeviceCode = value.DeviceCode,
            Site = value.Site,
            Workshop = value.Workshop,
            Line = value.Line,
            IoIp = value.IoIp,
            IoPort = value.IoPort,
            ModbusUnitId = value.ModbusUnitId,
            AiRangeMaxVolt = value.AiRangeMaxVolt,
            KvmIp = value.KvmIp,
            KvmHostName = value.KvmHostName,
            KvmMacAddress = value.KvmMacAddress,
            KvmImageVersion = value.KvmImageVersion,
            KvmAppVersion = value.KvmAppVersion,
            RedChannel = value.RedChannel,
            YellowChannel = value.YellowChannel,
            GreenChannel = value.GreenChannel,
            OnThresholdMv = value.OnThresholdMv,
            OffThresholdMv = value.OffThresholdMv
        };
    }

    /// <summary>
    /// Arguments are passed by position, so their order must match the DeviceDefinition
    /// constructor. Many neighbours share a type (string, int), so swapping two of them would still
    /// compile and would silently store values in the wrong fields.
    /// </summary>
    public DeviceDefinition ToDefinition() => new(
        DeviceCode,
        Site,
        Workshop,
        Line,
        IoIp,
        IoPort,
        ModbusUnitId,
        AiRangeMaxVolt,
        KvmIp,
        KvmHostName,
        KvmMacAddress,
        KvmImageVersion,
        KvmAppVersion,
        RedChannel,
        YellowChannel,
        GreenChannel,
        OnThresholdMv,
        OffThresholdMv);
}
