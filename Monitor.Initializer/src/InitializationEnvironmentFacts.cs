namespace Monitor.Initializer
{
    /// <summary>
    /// 初始化环境检查事实。
    /// </summary>
    public sealed record InitializationEnvironmentFacts(
        bool IsSupportedWindows,
        bool Is64BitOperatingSystem,
        bool HasDotNet8Runtime,
        bool HasWebView2Runtime,
        bool IsAdministrator,
        bool HasServiceExecutable,
        bool HasConsoleExecutable,
        bool HasConsoleGuardianExecutable,
        bool HasBundledPublicKey);
}
