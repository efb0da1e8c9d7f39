using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using Monitor.Application.Runtime;

namespace Monitor.Initializer;

public sealed class WindowsInitializationHealthSource : IInitializationHealthSource
{
    private const int PipeConnectTimeoutMilliseconds = 2000;
    private readonly InitializerPaths _paths;
    private readonly SystemProcessRunner _runner;
    private readonly ConsoleStartupConfigurator _startup;
    private readonly Func<CancellationToken, Task<bool>> _licenseIsValidAsync;

    public WindowsInitializationHealthSource(
        InitializerPaths paths,
        SystemProcessRunner runner,
        ConsoleStartupConfigurator startup,
        Func<CancellationToken, Task<bool>> licenseIsValidAsync)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _licenseIsValidAsync = licenseIsValidAsync ?? throw new ArgumentNullException(nameof(licenseIsValidAsync));
    }

    public async Task<InitializationHealthSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        return new InitializationHealthSnapshot(
            DatabaseExists: File.Exists(_paths.DatabasePath),
            LicenseFileExists: File.Exists(_paths.LicensePath),
            LicenseValid: await _licenseIsValidAsync(cancellationToken).ConfigureAwait(false),
            PublicKeyExists: File.Exists(_paths.PublicKeyPath),
            ServiceRunning: await IsServiceRunningAsync(cancellationToken).ConfigureAwait(false),
            CommandPipeReachable: await IsCommandPipeReachableAsync(cancellationToken).ConfigureAwait(false),
            ConsoleStartupConfigured: _startup.IsConfigured());
    }

    /// <summary>sc query prints the state as a fixed English word whatever the system language.</summary>
    private async Task<bool> IsServiceRunningAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var result = await _runner
                .RunAsync(WindowsServiceInstaller.ScPath, ["query", WindowsServiceInstaller.ServiceName], cancellationToken)
                .ConfigureAwait(false);
            return result.ExitCode == 0 && result.Output.Contains("RUNNING", StringComparison.Ordinal);
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>A connection is enough: the command server takes a client that closes without a frame.</summary>
    private static async Task<bool> IsCommandPipeReachableAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            await using var pipe = new NamedPipeClientStream(".", RuntimePipeNames.Command, PipeDirection.InOut);
            await pipe.ConnectAsync(PipeConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
