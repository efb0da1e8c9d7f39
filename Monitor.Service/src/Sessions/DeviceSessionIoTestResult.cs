namespace Monitor.Service.Sessions;

/// <summary>
/// IO 读写测试结果。
/// </summary>
/// <param name="DeviceCode">设备编码。</param>
/// <param name="Success">是否成功。</param>
/// <param name="TestedAt">测试时间。</param>
public sealed record DeviceSessionIoTestResult(
    string DeviceCode,
    bool Success,
    DateTimeOffset TestedAt);
