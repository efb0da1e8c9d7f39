using System.IO;
using System.Text.Json;
using Monitor.Core.Licensing;

namespace Monitor.Initializer;

/// <summary>
/// Writes the health of the finished setup to a file that can be handed over with the machine, and
/// fails the step while anything is unhealthy so the wizard does not finish on a broken install.
/// </summary>
public sealed class InitializationHealthReporter
{
    private static readonly JsonSerializerOptions ReportJson = new() { WriteIndented = true };
    private readonly InitializerPaths _paths;
    private readonly InitializationDirectoryManager _directories;
    private readonly IMachineIdProvider _machineIdProvider;
    private readonly IInitializationHealthSource _source;

    public InitializationHealthReporter(
        InitializerPaths paths,
        InitializationDirectoryManager directories,
        IMachineIdProvider machineIdProvider,
        IInitializationHealthSource source)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _directories = directories ?? throw new ArgumentNullException(nameof(directories));
        _machineIdProvider = machineIdProvider ?? throw new ArgumentNullException(nameof(machineIdProvider));
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public async Task<InitializationOperationResult> RunAsync(CancellationToken cancellationToken = default)
    {
        var health = await _source.ReadAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp serves the file name, the report body and the marker.
        var generatedAt = DateTimeOffset.Now;
        // Names of the failed checks, in this order, for the failure message.
        var unhealthy = new (bool Healthy, string Name)[]
            {
                (health.DatabaseExists, "数据库"),
                (health.LicenseFileExists, "License文件"),
                (health.LicenseValid, "License有效性"),
                (health.PublicKeyExists, "License公钥"),
                (health.ServiceRunning, "Monitor.Service运行"),
                (health.CommandPipeReachable, "服务命令管道"),
                (health.ConsoleStartupConfigured, "Console开机启动")
            }
            .Where(check => !check.Healthy)
            .Select(check => check.Name)
            .ToList();
        // Uses local time to the second, so two runs within the same second write the same file.
        var reportPath = Path.Combine(
            _paths.ReportDirectory,
            $"initialization-health-{generatedAt:yyyyMMdd-HHmmss}.json");
        try
        {
            // Recreates the report folder in case this step runs without the directory step.
            _directories.EnsureDirectories();
            await File.WriteAllTextAsync(
                reportPath,
                JsonSerializer.Serialize(
                    new { GeneratedAt = generatedAt, MachineId = ReadMachineId(), Health = health },
                    ReportJson),
                cancellationToken).ConfigureAwait(false);
            // The marker that the administrator step wrote records where and when this setup reported.
            if (await RecoverableFirstAdministratorProvisioner.ReadMarkerAsync(_paths.MarkerPath, cancellationToken)
                .ConfigureAwait(false) is { } marker)
            {
                // Only an existing marker is updated. Without one, the report still stands on its
                // own.
                await RecoverableFirstAdministratorProvisioner.WriteMarkerAsync(
                    _paths.MarkerPath,
                    marker with { CompletedAt = generatedAt, ReportPath = reportPath },
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // A write failure is reported in place of the health result, even when every check
            // passed.
            return InitializationOperationResult.Failure("写入健康报告失败：" + exception.Message);
        }

        // The report is kept even when unhealthy. Only a passing run sets the artifact path.
        return health.IsHealthy
            ? InitializationOperationResult.Success("健康检查通过，报告：" + reportPath, artifactPath: reportPath)
            : InitializationOperationResult.Failure(
                "健康检查未通过：" + string.Join("、", unhealthy) + "。报告：" + reportPath);
    }

    /// <summary>A report without the machine id is still worth writing, so a failed read is left out.</summary>
    private string? ReadMachineId()
    {
        try
        {
            return _machineIdProvider.GetMachineId();
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
