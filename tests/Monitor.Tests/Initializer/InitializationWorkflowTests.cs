/*
 * Tests InitializationWorkflow and DefaultInitializationOperations in a temporary folder tree that
 * each test creates and deletes. HereOperations wraps the real operations and records each step
 * that runs. It replaces the environment and service steps, and the service result can be set.
 * MemoryRegistry and FixedHealth take the place of the registry and the health source. The tests
 * walk the workflow up to a given step, or call single operations directly. They also run
 * DeploymentRepairRunner over the same wrapper. CreateOperations builds a fresh set of operations
 * on each call; Dispose releases them all and the SQLite pools before deleting the folder.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Licensing;
using Monitor.Infrastructure.Security;
using Monitor.Initializer;
using Monitor.Tests.Licensing;

namespace Monitor.Tests.Initializer;

/// <summary>
/// The setup through DefaultInitializationOperations over temp folders; only what needs Windows is
/// stood in for. Nothing can sign for the bundled key, so the licence step refuses every licence and
/// the steps after it are run on their own.
/// </summary>
public sealed class InitializationWorkflowTests : IDisposable
{
    /// <summary>
    /// The tests expect the machine-identity step and the health report to give this id.
    /// </summary>
    private const string MachineId = TestLicense.MachineId;
    /// <summary>
    /// Long enough for the user service's password rule, unlike "short".
    /// </summary>
    private const string Password = "Correct-Horse-42";
    /// <summary>
    /// A new root for each test instance, deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rcs-tests", Guid.NewGuid().ToString("N"));
    private readonly InitializerPaths _paths;
    private readonly MemoryRegistry _registry = new();
    private readonly FixedHealth _health = new();
    /// <summary>
    /// Every operations object that CreateOperations builds is kept here, so Dispose can release
    /// them before deleting the folder.
    /// </summary>
    private readonly List<DefaultInitializationOperations> _created = [];
    /// <summary>
    /// A payload stamped with the current time and signed with a key the validator doesn't trust.
    /// Every request carries it.
    /// </summary>
    private readonly byte[] _untrustedLicense =
        Encoding.UTF8.GetBytes(TestLicense.SignUntrusted(TestLicense.Payload(DateTimeOffset.UtcNow)));

    public InitializationWorkflowTests()
    {
        _paths = InitializerPaths.Create(Path.Combine(_root, "ProgramData"), Path.Combine(_root, "App"));
        // Empty files, just so the console and guard executable paths exist. The startup step
        // builds its command from these paths.
        Directory.CreateDirectory(_paths.ApplicationDirectory);
        File.WriteAllText(_paths.ConsoleExecutablePath, string.Empty);
        File.WriteAllText(_paths.ConsoleGuardianExecutablePath, string.Empty);
        // Only a public half whose private half is gone; the directory step copies it to PublicKeyPath.
        File.WriteAllText(_paths.BundledPublicKeyPath, TestLicense.TrustedPublicKeyPem);
    }

    [Fact]
    public async Task Setup_runs_the_steps_in_order_and_the_licence_step_refuses_a_licence_it_cannot_trust()
    {
        var operations = new HereOperations(CreateOperations());
        // Each step before License has to succeed to get here.
        var workflow = await WalkToAsync(operations, InitializationStep.License);

        var result = await workflow.RunCurrentStepAsync(Request("admin01", Password));

        Assert.False(result.Succeeded);
        Assert.Contains("License签名无效", result.Message);
        Assert.Equal(InitializationStep.License, workflow.CurrentStep);
        // The refused licence is not written to the licence path.
        Assert.False(File.Exists(_paths.LicensePath));
        // Each earlier step ran once, in order. The steps after License never ran.
        Assert.Equal(
            [InitializationStep.Environment, InitializationStep.Directories, InitializationStep.Administrator,
                InitializationStep.MachineIdentity, InitializationStep.License],
            operations.Calls);
        Assert.Equal(MachineId, workflow.MachineId);
        // The directory step put the bundled key at PublicKeyPath.
        Assert.True(File.Exists(_paths.PublicKeyPath));
        // A new repository over the same database file shows the administrator was stored with the
        // Administrator role.
        var admin = await new UserRepository(new DatabaseInitializer(_paths.DatabasePath)).FindByUsernameAsync("admin01");
        Assert.Equal(UserRole.Administrator, admin!.User.Role);
    }

    [Fact]
    public async Task Missing_administrator_input_is_refused_before_the_step_runs()
    {
        var operations = new HereOperations(CreateOperations());
        var workflow = await WalkToAsync(operations, InitializationStep.Administrator);

        // The workflow refuses a blank username itself. Calls has no Administrator entry, and no
        // marker is written.
        var result = await workflow.RunCurrentStepAsync(Request(" ", Password));

        Assert.False(result.Succeeded);
        Assert.Equal(InitializationStep.Administrator, workflow.CurrentStep);
        Assert.DoesNotContain(InitializationStep.Administrator, operations.Calls);
        Assert.False(File.Exists(_paths.MarkerPath));
    }

    [Fact]
    public async Task Failed_step_stays_current_and_is_run_again()
    {
        var operations = new HereOperations(CreateOperations());
        var workflow = await WalkToAsync(operations, InitializationStep.Administrator);

        // UserManagementService's password rule fails the step itself.
        var weak = await workflow.RunCurrentStepAsync(Request("admin01", "short"));
        // The failed step remains current, so the next RunCurrentStepAsync runs it again.
        Assert.False(weak.Succeeded);
        Assert.Equal(InitializationStep.Administrator, workflow.CurrentStep);

        // The same step now succeeds and the workflow moves on to MachineIdentity.
        Assert.True((await workflow.RunCurrentStepAsync(Request("admin01", Password))).Succeeded);
        Assert.Equal(InitializationStep.MachineIdentity, workflow.CurrentStep);
    }

    [Fact]
    public async Task Administrator_step_run_again_finds_the_administrator_this_setup_made()
    {
        var request = new AdministratorInitializationRequest("admin01", Password, ConsoleStartupMode.Focus);
        // The first run creates the administrator and the marker file.
        Assert.True((await CreateOperations().CreateAdministratorAsync(request, default)).Succeeded);

        // A new run, as after the setup was closed to fetch the licence.
        var rerun = await CreateOperations().CreateAdministratorAsync(request with { StartupMode = ConsoleStartupMode.Dashboard }, default);

        // The user already exists, yet the rerun succeeds because the marker shows this setup made
        // it.
        Assert.True(rerun.Succeeded, rerun.Message);
        var preferences = new ConsolePreferencesRepository(new DatabaseInitializer(_paths.DatabasePath));
        // The rerun still saves the new startup mode.
        Assert.Equal(ConsoleStartupMode.Dashboard, (await preferences.GetAsync()).StartupMode);

        // Without the marker the users are not this setup's, and the database is not taken over.
        File.Delete(_paths.MarkerPath);
        // Once the marker is gone, the same request fails.
        Assert.False((await CreateOperations().CreateAdministratorAsync(request, default)).Succeeded);
    }

    [Fact]
    public async Task Steps_after_the_licence_register_the_guard_and_report_an_unhealthy_install_by_name()
    {
        var operations = CreateOperations();
        // The administrator step writes the marker that the report is recorded in.
        var request = new AdministratorInitializationRequest("admin01", Password, ConsoleStartupMode.Focus);
        // The report is recorded in the marker, so the marker has to exist before the health check
        // runs.
        Assert.True((await operations.CreateAdministratorAsync(request, default)).Succeeded);

        Assert.True((await operations.ConfigureStartupAsync(default)).Succeeded);
        // The stored command equals the one the configurator expects for these two paths.
        Assert.Equal(
            new ConsoleStartupConfigurator(_paths.ConsoleExecutablePath, _paths.ConsoleGuardianExecutablePath, _registry).ExpectedCommand,
            _registry.Command);

        // Everything is healthy except that the service isn't running.
        _health.Snapshot = InitializationHealthSnapshot.Healthy with { ServiceRunning = false };
        var result = await operations.RunHealthCheckAsync(default);

        Assert.False(result.Succeeded);
        // The failure message names the service.
        Assert.Contains("Monitor.Service", result.Message);
        // Exactly one report file is written.
        var reportPath = Assert.Single(Directory.GetFiles(_paths.ReportDirectory));
        using var report = JsonDocument.Parse(File.ReadAllText(reportPath));
        Assert.Equal(MachineId, report.RootElement.GetProperty("MachineId").GetString());
        var marker = JsonSerializer.Deserialize<InitializationMarker>(File.ReadAllText(_paths.MarkerPath))!;
        Assert.Equal(reportPath, marker.ReportPath);
        // The marker's ReportPath points at the report, and its CompletedAt equals the report's
        // GeneratedAt.
        Assert.Equal(report.RootElement.GetProperty("GeneratedAt").GetDateTimeOffset(), marker.CompletedAt);
    }

    [Fact]
    public async Task Repair_stops_at_the_first_failure_and_otherwise_repairs_startup()
    {
        var operations = new HereOperations(CreateOperations())
        {
            ServiceResult = InitializationOperationResult.Failure("sc create 失败")
        };
        var runner = new DeploymentRepairRunner(operations);

        // The runner stopped at the first failure and returned its message.
        var failed = await runner.RunAsync();
        Assert.Equal("sc create 失败", failed.Message);
        Assert.Equal([InitializationStep.Environment, InitializationStep.Service], operations.Calls);
        // Startup was never reached, so nothing was written to the registry.
        Assert.Null(_registry.Command);

        operations.ServiceResult = InitializationOperationResult.Success("ok");
        var repaired = await runner.RunAsync();
        Assert.True(repaired.Succeeded);
        // On success the result carries the service name, and the startup command is written.
        Assert.Equal("RCS.Monitor.Service", repaired.Value);
        Assert.NotNull(_registry.Command);
    }

    public void Dispose()
    {
        // The operations are disposed first, and the pools cleared next, before the folder can be
        // deleted.
        _created.ForEach(operations => operations.Dispose());
        // Pooled connections keep the database file open, which would stop the folder's removal.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    private InitializationRequest Request(string username, string password) =>
        new(username, password, ConsoleStartupMode.Focus, _untrustedLicense);

    private async Task<InitializationWorkflow> WalkToAsync(HereOperations operations, InitializationStep step)
    {
        var workflow = new InitializationWorkflow(operations);
        var request = Request("admin01", Password);
        // Each step is asserted to succeed. A failing step ends the walk with an assertion error
        // instead of looping on it.
        while (workflow.CurrentStep != step)
        {
            Assert.True((await workflow.RunCurrentStepAsync(request)).Succeeded);
        }

        return workflow;
    }

    /// <summary>As CreateDefault builds it, over the temp folders and this test's stand-ins.</summary>
    private DefaultInitializationOperations CreateOperations()
    {
        var machineId = new FixedMachineId();
        var directories = new InitializationDirectoryManager(_paths);
        var database = new DatabaseInitializer(_paths.DatabasePath);
        var users = new UserRepository(database);
        var preferences = new ConsolePreferencesRepository(database);
        // Wraps FirstAdministratorProvisioner. The marker decides whether a rerun may take over
        // users that already exist.
        var administrator = new RecoverableFirstAdministratorProvisioner(
            _paths,
            directories,
            database,
            users,
            preferences,
            new FirstAdministratorProvisioner(database, new UserManagementService(users, new Pbkdf2PasswordHasher()), preferences));
        // The validator reads PublicKeyPath, so it only has a key once the directory step has
        // copied the bundled one there.
        var license = new InitializerLicenseManager(
            new LicenseManagementService(
                new FileEcdsaLicenseValidator(_paths.PublicKeyPath),
                machineId,
                new DeviceRepository(database),
                new SqliteLicenseStateStore(database),
                new LicenseRuntimeOptions(_paths.LicensePath, TimeSpan.FromMinutes(5))),
            machineId);
        // The environment inspector and service installer are built but never called in these
        // tests: HereOperations replaces those two steps, and the direct calls use only the
        // administrator, startup and health steps.
        var operations = new DefaultInitializationOperations(
            new WindowsInitializationEnvironmentInspector(_paths),
            directories,
            administrator,
            license,
            new WindowsServiceInstaller(_paths.ServiceExecutablePath, new SystemProcessRunner()),
            new ConsoleStartupConfigurator(_paths.ConsoleExecutablePath, _paths.ConsoleGuardianExecutablePath, _registry),
            new InitializationHealthReporter(_paths, directories, machineId, _health));
        _created.Add(operations);
        return operations;
    }

    /// <summary>Real operations but for Windows; records each step run.</summary>
    private sealed class HereOperations(DefaultInitializationOperations real) : IInitializationOperations
    {
        /// <summary>
        /// The steps that ran, in the order they were called.
        /// </summary>
        public List<InitializationStep> Calls { get; } = [];

        /// <summary>
        /// Settable, so the repair test can change the service step's result between runs.
        /// </summary>
        public InitializationOperationResult ServiceResult { get; set; } = InitializationOperationResult.Success("sc stand-in");

        /// <summary>
        /// Never calls the real environment inspector.
        /// </summary>
        public Task<InitializationOperationResult> InspectEnvironmentAsync(CancellationToken cancellationToken) =>
            Record(InitializationStep.Environment, Task.FromResult(InitializationOperationResult.Success("Windows stand-in")));

        public Task<InitializationOperationResult> PrepareDirectoriesAsync(CancellationToken cancellationToken) =>
            Record(InitializationStep.Directories, real.PrepareDirectoriesAsync(cancellationToken));

        public Task<InitializationOperationResult> CreateAdministratorAsync(
            AdministratorInitializationRequest request, CancellationToken cancellationToken) =>
            Record(InitializationStep.Administrator, real.CreateAdministratorAsync(request, cancellationToken));

        public Task<InitializationOperationResult> GetMachineIdentityAsync(CancellationToken cancellationToken) =>
            Record(InitializationStep.MachineIdentity, real.GetMachineIdentityAsync(cancellationToken));

        public Task<InitializationOperationResult> ImportLicenseAsync(byte[] content, CancellationToken cancellationToken) =>
            Record(InitializationStep.License, real.ImportLicenseAsync(content, cancellationToken));

        /// <summary>
        /// Never calls the real installer; it returns ServiceResult instead.
        /// </summary>
        public Task<InitializationOperationResult> InstallServiceAsync(CancellationToken cancellationToken) =>
            Record(InitializationStep.Service, Task.FromResult(ServiceResult));

        public Task<InitializationOperationResult> ConfigureStartupAsync(CancellationToken cancellationToken) =>
            Record(InitializationStep.Startup, real.ConfigureStartupAsync(cancellationToken));

        public Task<InitializationOperationResult> RunHealthCheckAsync(CancellationToken cancellationToken) =>
            Record(InitializationStep.HealthReport, real.RunHealthCheckAsync(cancellationToken));

        private Task<InitializationOperationResult> Record(InitializationStep step, Task<InitializationOperationResult> result)
        {
            // The step's task is started before Record runs, so a step is recorded whether it
            // succeeds or fails.
            Calls.Add(step);
            return result;
        }
    }

    private sealed class MemoryRegistry : IConsoleStartupRegistry
    {
        /// <summary>
        /// Stays null until a startup step writes to it, which the repair test checks.
        /// </summary>
        public string? Command { get; private set; }

        public string? Read() => Command;

        public void Write(string command) => Command = command;
    }

    private sealed class FixedHealth : IInitializationHealthSource
    {
        /// <summary>
        /// Healthy by default. A test changes it to make the health check fail.
        /// </summary>
        public InitializationHealthSnapshot Snapshot { get; set; } = InitializationHealthSnapshot.Healthy;

        public Task<InitializationHealthSnapshot> ReadAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Snapshot);
    }
}
