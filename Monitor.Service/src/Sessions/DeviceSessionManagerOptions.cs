/*
 * Holds the settings for a device session manager: how often to poll, how often to check for
 * reconnection while offline, and how many consecutive failures or successes switch a device
 * offline or online. The constructor checks every value before storing it, and the properties are
 * get-only.
 */
namespace Monitor.Service.Sessions;

/// <summary>
/// Service 设备会话管理器配置。
/// </summary>
public sealed record DeviceSessionManagerOptions
{
    /// <summary>
    /// 创建设备会话管理器配置。
    /// </summary>
    /// <param name="pollingInterval">轮询周期。</param>
    /// <param name="reconnectInterval">离线状态下的重连检查周期。</param>
    /// <param name="offlineFailureCount">连续失败多少次后切换为离线。</param>
    /// <param name="onlineSuccessCount">连续成功多少次后切换为在线。</param>
    public DeviceSessionManagerOptions(
        TimeSpan pollingInterval,
        TimeSpan reconnectInterval,
        int offlineFailureCount,
        int onlineSuccessCount)
    {
        // Polling interval must be above zero, but reconnect interval may be exactly zero; a
        // negative value for either throws.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(pollingInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(reconnectInterval, TimeSpan.Zero);
        // Both counts must be at least 1, so a threshold of 0 throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(offlineFailureCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(onlineSuccessCount, 1);

        // Values are stored only after all four checks pass.
        PollingInterval = pollingInterval;
        ReconnectInterval = reconnectInterval;
        OfflineFailureCount = offlineFailureCount;
        OnlineSuccessCount = onlineSuccessCount;
    }

    /// <summary>
    /// 轮询周期。
    /// </summary>
    public TimeSpan PollingInterval { get; }

    /// <summary>
    /// 离线状态下的重连检查周期。
    /// </summary>
    public TimeSpan ReconnectInterval { get; }

    /// <summary>
    /// 连续失败多少次后切换为离线。
    /// </summary>
    public int OfflineFailureCount { get; }

    /// <summary>
    /// 连续成功多少次后切换为在线。
    /// </summary>
    public int OnlineSuccessCount { get; }
}
