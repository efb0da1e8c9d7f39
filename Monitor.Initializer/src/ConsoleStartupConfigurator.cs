/*
 * Checks that the console and guardian executables exist, then stores a startup command through
 * the registry abstraction that launches the guardian with the console path as an argument.
 * IsConfigured reads the stored value back and compares it with that same command, so writing and
 * checking always agree on one string. Both paths are made absolute once in the constructor, so
 * the command does not depend on the working directory. Access, I/O and invalid-operation errors
 * from the registry become a failure result or false instead of propagating.
 */
using System.IO;

namespace Monitor.Initializer;

public sealed class ConsoleStartupConfigurator
{
    private readonly string _consoleExecutablePath;
    private readonly string _guardianExecutablePath;
    private readonly IConsoleStartupRegistry _registry;

    /// <summary>
    /// Places the guardian next to the console, e.g. "C:\App\Monitor.Console.exe" yields
    /// "C:\App\Monitor.ConsoleGuard.exe".
    /// </summary>
    public ConsoleStartupConfigurator(string consoleExecutablePath, IConsoleStartupRegistry registry)
        : this(
            consoleExecutablePath,
            Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(consoleExecutablePath))!,
                "Monitor.ConsoleGuard.exe"),
            registry)
    {
    }

    public ConsoleStartupConfigurator(
        string consoleExecutablePath,
        string guardianExecutablePath,
        IConsoleStartupRegistry registry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(consoleExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(guardianExecutablePath);
        _consoleExecutablePath = Path.GetFullPath(consoleExecutablePath);
        _guardianExecutablePath = Path.GetFullPath(guardianExecutablePath);
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public Task<InitializationOperationResult> ConfigureAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before the file checks; the registry write itself
        // cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(_consoleExecutablePath))
        {
            return Task.FromResult(InitializationOperationResult.Failure(
                "安装目录中不存在Monitor.Console.exe。"));
        }

        if (!File.Exists(_guardianExecutablePath))
        {
            return Task.FromResult(InitializationOperationResult.Failure(
                "安装目录中不存在Monitor.ConsoleGuard.exe。"));
        }

        try
        {
            _registry.Write(ExpectedCommand);
            return Task.FromResult(InitializationOperationResult.Success(
                "Monitor.Console已配置为本机开机登录后自动启动。"));
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
            or IOException
            or InvalidOperationException)
        {
            return Task.FromResult(InitializationOperationResult.Failure(
                "配置Console开机启动失败：" + exception.Message));
        }
    }

    public bool IsConfigured()
    {
        try
        {
            // Case-insensitive because Windows paths are; a missing value (null) never equals the
            // command and gives false.
            return string.Equals(
                _registry.Read(),
                ExpectedCommand,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
            or IOException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Quoting keeps paths with spaces intact, e.g. "C:\App\Monitor.ConsoleGuard.exe"
    /// --console-path "C:\App\Monitor.Console.exe".
    /// </summary>
    public string ExpectedCommand =>
        $"\"{_guardianExecutablePath}\" --console-path \"{_consoleExecutablePath}\"";
}
