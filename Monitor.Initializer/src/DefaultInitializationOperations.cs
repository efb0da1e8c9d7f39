/*
 * Implements the initialization operations by handing each step to a dedicated component, so this
 * class mostly forwards calls and turns exceptions into results. CreateDefault builds the whole
 * object graph from one set of installer paths and shares instances between components: one
 * database initializer backs the user repository, preferences and both provisioners, one process
 * runner serves the health source and the service installer, and one startup configurator serves
 * both startup configuration and health checking. Only administrator creation and machine identity
 * reading translate exceptions here; the other steps return whatever their component reports.
 * Disposing releases the license manager.
 */
using System.IO;
using System.Runtime.Versioning;
using Monitor.Application.Settings;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Licensing;
using Monitor.Infrastructure.Security;

namespace Monitor.Initializer;

public sealed class DefaultInitializationOperations
    : IInitializationOperations, IDisposable
{
    private readonly WindowsInitializationEnvironmentInspector _environment;
    private readonly InitializationDirectoryManager _directories;
    private readonly RecoverableFirstAdministratorProvisioner _administrator;
    private readonly InitializerLicenseManager _license;
    private readonly WindowsServiceInstaller _service;
    private readonly ConsoleStartupConfigurator _startup;
    private readonly InitializationHealthReporter _healthReporter;

    public DefaultInitializationOperations(
        WindowsInitializationEnvironmentInspector environment,
        InitializationDirectoryManager directories,
        RecoverableFirstAdministratorProvisioner administrator,
        InitializerLicenseManager license,
        WindowsServiceInstaller service,
        ConsoleStartupConfigurator startup,
        InitializationHealthReporter healthReporter)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _directories = directories ?? throw new ArgumentNullException(nameof(directories));
        _administrator = administrator ?? throw new ArgumentNullException(nameof(administrator));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _healthReporter = healthReporter ?? throw new ArgumentNullException(nameof(healthReporter));
    }

    [SupportedOSPlatform("windows")]
    public static DefaultInitializationOperations CreateDefault()
    {
        // Every path used below comes from this one object, so the database, executables and
        // directories all point into the same installation layout.
        var paths = InitializerPaths.CreateDefault();
        var directories = new InitializationDirectoryManager(paths);
        // The same database initializer is passed to the repositories and provisioners so they all
        // open the database file at paths.DatabasePath.
        var databaseInitializer = new DatabaseInitializer(paths.DatabasePath);
        var userRepository = new UserRepository(databaseInitializer);
        IConsolePreferencesRepository preferences =
            new ConsolePreferencesRepository(databaseInitializer);
        var provisioner = new FirstAdministratorProvisioner(
            databaseInitializer,
            new Monitor.Application.Users.UserManagementService(
                userRepository,
                new Pbkdf2PasswordHasher()),
            preferences);
        // Wraps the plain provisioner together with the shared paths, directories and
        // repositories; CreateAdministratorAsync goes through this wrapper, not the inner
        // provisioner.
        var administrator = new RecoverableFirstAdministratorProvisioner(
            paths,
            directories,
            databaseInitializer,
            userRepository,
            preferences,
            provisioner);
        var license = InitializerLicenseManager.CreateDefault(paths);
        var processRunner = new SystemProcessRunner();
        // This one instance is given both to the health source and to this class, so the health
        // check compares the registry against exactly the command that ConfigureStartupAsync
        // writes.
        var startup = new ConsoleStartupConfigurator(
            paths.ConsoleExecutablePath,
            paths.ConsoleGuardianExecutablePath,
            new WindowsConsoleStartupRegistry());
        var machineIdProvider = new WindowsMachineIdProvider();
        // License validity is passed in as a delegate to the license manager's IsValidAsync, so
        // the health source checks the license through the same manager that imports it.
        var healthSource = new WindowsInitializationHealthSource(
            paths,
            processRunner,
            startup,
            licenseIsValidAsync: license.IsValidAsync);
        var healthReporter = new InitializationHealthReporter(
            paths,
            directories,
            machineIdProvider,
            healthSource);
        return new DefaultInitializationOperations(
            new WindowsInitializationEnvironmentInspector(paths),
            directories,
            administrator,
            license,
            new WindowsServiceInstaller(paths.ServiceExecutablePath, processRunner),
            startup,
            healthReporter);
    }

    public Task<InitializationOperationResult> InspectEnvironmentAsync(
        CancellationToken cancellationToken) =>
        _environment.InspectAsync(cancellationToken);

    public Task<InitializationOperationResult> PrepareDirectoriesAsync(
        CancellationToken cancellationToken) =>
        _directories.PrepareAsync(cancellationToken);

    /// <summary>
    /// ArgumentNullException is an ArgumentException and lands in the first catch; cancellation and
    /// other exception types are not caught and reach the caller.
    /// </summary>
    public async Task<InitializationOperationResult> CreateAdministratorAsync(
        AdministratorInitializationRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            var user = await _administrator
                .ProvisionAsync(request, cancellationToken)
                .ConfigureAwait(false);
            return InitializationOperationResult.Success(
                "首个管理员 " + user.Username + " 已准备。");
        }
        catch (ArgumentException exception)
        {
            // Argument errors keep their own message, with no prefix, so the caller sees the
            // validation text as-is.
            return InitializationOperationResult.Failure(exception.Message);
        }
        catch (Exception exception)
            when (exception is IOException or InvalidOperationException)
        {
            // I/O and invalid-operation errors get a prefix saying the creation step failed,
            // followed by the original message.
            return InitializationOperationResult.Failure(
                "创建首个管理员失败：" + exception.Message);
        }
    }

    public Task<InitializationOperationResult> GetMachineIdentityAsync(
        CancellationToken cancellationToken)
    {
        // Throws on an already-cancelled token instead of returning a failure result.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The machine ID is passed as the second argument of the result, next to the message
            // asking for a license based on it.
            return Task.FromResult(InitializationOperationResult.Success(
                "MachineId已生成，请据此申请本机License。",
                _license.GetMachineId()));
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or PlatformNotSupportedException)
        {
            return Task.FromResult(InitializationOperationResult.Failure(
                "读取MachineId失败：" + exception.Message));
        }
    }

    public Task<InitializationOperationResult> ImportLicenseAsync(
        byte[] content,
        CancellationToken cancellationToken) =>
        _license.ImportAsync(content, cancellationToken);

    public Task<InitializationOperationResult> InstallServiceAsync(
        CancellationToken cancellationToken) =>
        _service.InstallAndStartAsync(cancellationToken);

    public Task<InitializationOperationResult> ConfigureStartupAsync(
        CancellationToken cancellationToken) =>
        _startup.ConfigureAsync(cancellationToken);

    public Task<InitializationOperationResult> RunHealthCheckAsync(
        CancellationToken cancellationToken) =>
        _healthReporter.RunAsync(cancellationToken);

    /// <summary>
    /// Disposes the license manager; no other held component is released here.
    /// </summary>
    public void Dispose()
    {
        _license.Dispose();
    }
}
