/*
 * Holds settings for guarding a console executable, namely its path, the ordered restart delays
 * and the stable-run threshold, plus a factory for default values.
 */
namespace Monitor.ConsoleGuard;

public sealed record ConsoleGuardianOptions(
    string ConsoleExecutablePath,
    IReadOnlyList<TimeSpan> RestartDelays,
    TimeSpan StableRunThreshold)
{
    /// <summary>
    /// 默认策略：
    /// 2s -> 5s -> 15s -> 30s
    /// 运行满 5 分钟后把失败次数视为恢复。
    /// </summary>
    public static ConsoleGuardianOptions CreateDefault(string consoleExecutablePath)
    {
        // GetFullPath resolves a relative path against the current working directory once, so
        // later directory changes don't alter it; null or empty input throws.
        return new ConsoleGuardianOptions(
            ConsoleExecutablePath: Path.GetFullPath(consoleExecutablePath),
            RestartDelays:
            [
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(15),
                TimeSpan.FromSeconds(30)
            ],
            StableRunThreshold: TimeSpan.FromMinutes(5));
    }
}
