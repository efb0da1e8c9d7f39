/*
 * Holds one remote device's production, signal-light, IO and KVM state as an immutable record,
 * with computed properties that turn each raw value into a Chinese display label.
 */
using System.Globalization;
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Core.StateMachine;

namespace Monitor.Console;

public sealed record RemoteDeviceSnapshot(
    string DeviceNumber,
    string Location,
    ProductionState ProductionState,
    DateTimeOffset? AlarmOccurredAt,
    bool RedSignal,
    bool YellowSignal,
    bool GreenSignal,
    CommunicationStatus IoStatus,
    KvmHealthStatus KvmStatus,
    Uri KvmUri,
    DateTimeOffset? LastKvmOnlineAt)
{
    public string ProductionStateLabel => ProductionState switch
    {
        ProductionState.Producing => "生产中",
        ProductionState.Standby => "待机",
        ProductionState.Fault => "故障",
        ProductionState.PowerOff => "关机",
        ProductionState.SignalInvalid => "信号异常",
        _ => "状态未知"
    };

    /// <summary>
    /// Converts the alarm time to the local time zone and formats it with the invariant culture, so
    /// the text doesn't vary by locale; a null alarm time shows "--".
    /// </summary>
    public string AlarmOccurredAtLabel => AlarmOccurredAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        ?? "--";

    public string IoStatusLabel => IoStatus switch
    {
        CommunicationStatus.Online => "IO 在线",
        CommunicationStatus.Offline => "IO 断线",
        _ => "IO 未知"
    };

    /// <summary>
    /// Any status not listed falls through to the offline label, while unlisted production and IO
    /// states get an "unknown" label instead.
    /// </summary>
    public string KvmStatusLabel => KvmStatus switch
    {
        KvmHealthStatus.Online => "KVM 在线",
        KvmHealthStatus.Starting => "KVM 启动中",
        KvmHealthStatus.Degraded => "KVM 异常",
        _ => "KVM 离线"
    };

    public string RedSignalLabel => RedSignal ? "红灯有信号" : "红灯无信号";

    public string YellowSignalLabel => YellowSignal ? "黄灯有信号" : "黄灯无信号";

    public string GreenSignalLabel => GreenSignal ? "绿灯有信号" : "绿灯无信号";
}
