using System.ComponentModel;
using System.IO;

namespace Monitor.Initializer;

/// <summary>
/// Installs the service through sc.exe. Every run sets the whole configuration again, so running
/// it on an installed service repairs it.
/// </summary>
public sealed class WindowsServiceInstaller
{
    /// <summary>
    /// The name WindowsServiceHosting gives the service in Monitor.Service, which this project does
    /// not reference; both must stay the same.
    /// </summary>
    public const string ServiceName = "RCS.Monitor.Service";

    private const int ServiceDoesNotExist = 1060;
    private const int ServiceAlreadyRunning = 1056;
    private readonly string _serviceExecutablePath;
    private readonly SystemProcessRunner _runner;

    public WindowsServiceInstaller(string serviceExecutablePath, SystemProcessRunner runner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceExecutablePath);
        _serviceExecutablePath = Path.GetFullPath(serviceExecutablePath);
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <summary>sc.exe from the system folder, so no other sc.exe on the PATH is run.</summary>
    internal static string ScPath => Path.Combine(Environment.SystemDirectory, "sc.exe");

    public async Task<InitializationOperationResult> InstallAndStartAsync(
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return InitializationOperationResult.Failure("Monitor.Service只能安装在Windows上。");
        }

        if (!File.Exists(_serviceExecutablePath))
        {
            return InitializationOperationResult.Failure("安装目录中不存在Monitor.Service.exe。");
        }

        try
        {
            var query = await _runner.RunAsync(ScPath, ["query", ServiceName], cancellationToken)
                .ConfigureAwait(false);
            // The quotes are part of the stored path, so a folder with spaces cannot be read as
            // another program by the service control manager.
            string[] configuration = ["binPath=", $"\"{_serviceExecutablePath}\"", "start=", "auto"];
            string[][] commands =
            [
                [query.ExitCode == ServiceDoesNotExist ? "create" : "config", ServiceName, .. configuration],
                // Restart after 5 s on each failure; the failure count resets after a day.
                ["failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/5000"],
                ["start", ServiceName]
            ];
            foreach (var command in commands)
            {
                var result = await _runner.RunAsync(ScPath, command, cancellationToken).ConfigureAwait(false);
                if (result.ExitCode != 0
                    && !(command[0] == "start" && result.ExitCode == ServiceAlreadyRunning))
                {
                    return InitializationOperationResult.Failure(
                        $"sc {command[0]} 失败（{result.ExitCode}）：{result.Output.Trim()}");
                }
            }

            return InitializationOperationResult.Success(
                "Monitor.Service已安装为自动启动并已启动，失败后自动重启。");
        }
        catch (Win32Exception exception)
        {
            return InitializationOperationResult.Failure("无法运行sc.exe：" + exception.Message);
        }
    }
}
