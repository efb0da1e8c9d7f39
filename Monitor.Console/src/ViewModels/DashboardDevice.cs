/*
 * Holds one device's sampled state as a dashboard row and derives its category, Chinese display
 * labels and a combined search string from that state. IO connectivity outranks production state,
 * so any IO status other than Online hides the production state from Category, StateLabel and
 * IsBlinking.
 */
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Core.StateMachine;

namespace Monitor.Console.ViewModels;

public sealed record DashboardDevice(
    string DeviceNumber,
    string Site,
    string Workshop,
    string Line,
    ProductionState ProductionState,
    CommunicationStatus IoStatus,
    KvmHealthStatus KvmStatus,
    bool RedSignal,
    bool YellowSignal,
    bool GreenSignal,
    DateTimeOffset? LastSampleAt,
    string? IoEndpoint,
    string? KvmEndpoint,
    string? CurrentAlarm,
    string? RecentEvent)
{
    /// <summary>
    /// Unknown statuses count as offline too, not just Offline.
    /// </summary>
    public bool IsIoOffline => IoStatus != CommunicationStatus.Online;

    /// <summary>
    /// Only reachable devices in Standby or Fault blink, so a Fault device with IO offline does
    /// not.
    /// </summary>
    public bool IsBlinking => !IsIoOffline
        && ProductionState is ProductionState.Standby or ProductionState.Fault;

    /// <summary>
    /// Any ProductionState not matched below maps to Unknown.
    /// </summary>
    public DashboardCategory Category => IsIoOffline
        ? DashboardCategory.IoOffline
        : ProductionState switch
        {
            ProductionState.Producing => DashboardCategory.Producing,
            ProductionState.Standby => DashboardCategory.Standby,
            ProductionState.Fault => DashboardCategory.Fault,
            ProductionState.PowerOff => DashboardCategory.PowerOff,
            ProductionState.SignalInvalid => DashboardCategory.SignalInvalid,
            _ => DashboardCategory.Unknown
        };

    /// <summary>
    /// Keyed on Category rather than ProductionState, so an IO-offline device shows the IO label
    /// whatever it was producing.
    /// </summary>
    public string StateLabel => Category switch
    {
        DashboardCategory.Producing => "生产中",
        DashboardCategory.Standby => "待机",
        DashboardCategory.Fault => "故障",
        DashboardCategory.PowerOff => "关机",
        DashboardCategory.IoOffline => "IO 断线",
        DashboardCategory.SignalInvalid => "信号异常",
        _ => "状态未知"
    };

    public string IoStatusLabel => IoStatus switch
    {
        CommunicationStatus.Online => "IO 在线",
        CommunicationStatus.Offline => "IO 断线",
        _ => "IO 未知"
    };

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

    /// <summary>
    /// Converts to local time and formats with invariant culture; null means no successful sample
    /// yet.
    /// </summary>
    public string LastSampleLabel => LastSampleAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "尚无成功采集";

    /// <summary>
    /// Blank parts are dropped, so Site "A", empty Workshop and Line "L1" give "A / L1".
    /// </summary>
    public string LocationLabel => string.Join(" / ", new[] { Site, Workshop, Line }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// string.Join treats null endpoints or alarm text as empty strings, leaving extra spaces but
    /// not throwing.
    /// </summary>
    public string DetailSearchText => string.Join(
        " ",
        DeviceNumber,
        LocationLabel,
        StateLabel,
        RedSignalLabel,
        YellowSignalLabel,
        GreenSignalLabel,
        IoStatusLabel,
        KvmStatusLabel,
        IoEndpoint,
        KvmEndpoint,
        CurrentAlarm,
        RecentEvent);
}
