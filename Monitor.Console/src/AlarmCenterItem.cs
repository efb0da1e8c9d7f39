using System;
using System.Globalization;
using Monitor.Core.Alarms;

namespace Monitor.Console;

/// <summary>
/// 报警中心表格行，冻结中心复制出的故障现场。
/// </summary>
/// <param name="AlarmId">报警标识。</param>
/// <param name="DeviceNumber">设备编号。</param>
/// <param name="Location">位置。</param>
/// <param name="Status">当前状态。</param>
/// <param name="OccurredAt">发生时间。</param>
/// <param name="HandledAt">处理时间。</param>
/// <param name="HandledBy">处理人。</param>
/// <param name="SoundRequired">是否需要声音提示。</param>
/// <param name="SoundAcknowledged">声音是否已确认。</param>
public sealed record AlarmCenterItem(
    Guid AlarmId,
    string DeviceNumber,
    string Location,
    AlarmStatus Status,
    DateTimeOffset OccurredAt,
    DateTimeOffset? HandledAt,
    string? HandledBy,
    bool SoundRequired,
    bool SoundAcknowledged)
{
    /// <summary>
    /// 获取或设置 DurationLabel 的值。
    /// </summary>
    public string DurationLabel { get; init; } = string.Empty;

    /// <summary>
    /// 获取一个值，指示当前条件是否成立。
    /// </summary>
    public bool IsNew => Status == AlarmStatus.New;

    /// <summary>
    /// 获取一个值，指示当前条件是否成立。
    /// </summary>
    public bool IsProcessing => Status == AlarmStatus.Processing;

    /// <summary>
    /// 获取一个值，指示当前条件是否成立。
    /// </summary>
    public bool CanStartHandling => IsNew;

    /// <summary>
    /// 获取 ActionLabel 的值。
    /// </summary>
    public string ActionLabel => IsNew ? "立即处理" : "已接手";

    /// <summary>
    /// 获取 StatusLabel 的值。
    /// </summary>
    public string StatusLabel => Status switch
    {
        AlarmStatus.New => "待处理",
        AlarmStatus.Processing => "处理中",
        _ => "已恢复"
    };

    /// <summary>
    /// 获取 HandlerLabel 的值。
    /// </summary>
    public string HandlerLabel => string.IsNullOrWhiteSpace(HandledBy) ? "--" : HandledBy;

    /// <summary>
    /// 获取 OccurredAtLabel 的值。
    /// </summary>
    public string OccurredAtLabel => OccurredAt.ToLocalTime().ToString(
        "yyyy-MM-dd HH:mm:ss",
        CultureInfo.InvariantCulture);
}
