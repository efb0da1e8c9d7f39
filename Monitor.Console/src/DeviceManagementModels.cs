/*
 * Wraps a device record for the management list, deriving display text for location, endpoints,
 * range, status and action buttons from its configuration and flags.
 */
using Monitor.Application.Devices;

namespace Monitor.Console;

/// <summary>
/// 给设备列表提供已经格式化好的 CSV 导出文件名与字节内容。
/// </summary>
public sealed record DeviceCsvFile(string FileName, byte[] Content);

/// <summary>
/// 设备列表页面使用的展示模型，避免直接在 XAML 中拼接多个字段。
/// </summary>
public sealed record DeviceManagementItem(DeviceRecord Device)
{
    public long Id => Device.Id;

    public string DeviceCode => Device.DeviceCode;

    public string Location => $"{Device.Configuration.Site} / {Device.Configuration.Workshop} / {Device.Configuration.Line}";

    public string IoEndpoint => $"{Device.Configuration.IoIp}:{Device.Configuration.IoPort}";

    public string KvmEndpoint => Device.Configuration.KvmIp;

    /// <summary>
    /// One decimal place, so a maximum of 10 shows as "10.0V".
    /// </summary>
    public string RangeLabel => $"{Device.Configuration.AiRangeMaxVolt:0.0}V";

    /// <summary>
    /// A set DeletedAt outranks Enabled, so deleted devices never show as enabled or disabled.
    /// </summary>
    public string StatusLabel => Device.DeletedAt is null ? (Device.Enabled ? "已启用" : "已停用") : "已删除";

    public string EnableActionLabel => Device.Enabled ? "停用" : "启用";

    /// <summary>
    /// Devices with history get the disable label instead of delete.
    /// </summary>
    public string DeleteActionLabel => Device.HasHistory ? "停用设备" : "删除设备";
}
