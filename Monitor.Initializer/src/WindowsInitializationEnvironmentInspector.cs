using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace Monitor.Initializer;

public sealed class WindowsInitializationEnvironmentInspector
{
    /// <summary>The WebView2 Runtime's client id under EdgeUpdate, as Microsoft documents it.</summary>
    private const string WebView2ClientKey =
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    private readonly InitializerPaths _paths;

    public WindowsInitializationEnvironmentInspector(InitializerPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public Task<InitializationOperationResult> InspectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var facts = new InitializationEnvironmentFacts(
            // WebView2, which the console needs, no longer supports Windows before 10.
            IsSupportedWindows: OperatingSystem.IsWindowsVersionAtLeast(10),
            Is64BitOperatingSystem: Environment.Is64BitOperatingSystem,
            // The service and the console run on the same runtime as this program.
            HasDotNet8Runtime: Environment.Version.Major >= 8,
            HasWebView2Runtime: HasWebView2Runtime(),
            IsAdministrator: IsAdministrator(),
            HasServiceExecutable: File.Exists(_paths.ServiceExecutablePath),
            HasConsoleExecutable: File.Exists(_paths.ConsoleExecutablePath),
            HasConsoleGuardianExecutable: File.Exists(_paths.ConsoleGuardianExecutablePath),
            HasBundledPublicKey: File.Exists(_paths.BundledPublicKeyPath));

        var missing = new (bool Present, string Name)[]
            {
                (facts.IsSupportedWindows, "Windows 10或更高版本"),
                (facts.Is64BitOperatingSystem, "64位操作系统"),
                (facts.HasDotNet8Runtime, ".NET 8运行时"),
                (facts.HasWebView2Runtime, "WebView2运行时"),
                (facts.IsAdministrator, "管理员权限"),
                (facts.HasServiceExecutable, "Monitor.Service.exe"),
                (facts.HasConsoleExecutable, "Monitor.Console.exe"),
                (facts.HasConsoleGuardianExecutable, "Monitor.ConsoleGuard.exe"),
                (facts.HasBundledPublicKey, "License公钥public-key.pem")
            }
            .Where(check => !check.Present)
            .Select(check => check.Name)
            .ToList();
        return Task.FromResult(missing.Count == 0
            ? InitializationOperationResult.Success("运行环境检查通过。")
            : InitializationOperationResult.Failure("运行环境缺少：" + string.Join("、", missing) + "。"));
    }

    /// <summary>
    /// A machine-wide install registers under the 32-bit view of HKLM, a per-user one under HKCU;
    /// an empty or 0.0.0.0 version means it was removed.
    /// </summary>
    private static bool HasWebView2Runtime()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        foreach (var hive in new[] { machine, Registry.CurrentUser })
        {
            using var key = hive.OpenSubKey(WebView2ClientKey);
            if (key?.GetValue("pv") is string version && version.Length > 0 && version != "0.0.0.0")
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
