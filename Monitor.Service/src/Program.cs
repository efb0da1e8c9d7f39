/*
 * Builds and runs the monitoring host as a Windows service. It reads file paths and tuning values
 * from configuration, falling back to folders under the common application data folder, and
 * registers stores, services and coordinators as singletons. It then adds hosted services that
 * start the work. Several concrete services are registered once and then exposed under an
 * interface through a factory that resolves that same instance, so both lookups share one object
 * and its state. Two named pipe servers, one for commands and one for events, are both registered
 * as IRpcServer. Nothing runs until the host is built and run at the end.
 */
using Microsoft.Extensions.Configuration;
using Monitor.Application.Alarms;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Licensing;
using Monitor.Application.Maintenance;
using Monitor.Application.Runtime;
using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Core.Kvm;
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Imports;
using Monitor.Infrastructure.Licensing;
using Monitor.Infrastructure.Kvm;
using Monitor.Infrastructure.Modbus;
using Monitor.Infrastructure.Security;
using Monitor.Service;
using Monitor.Service.Devices;
using Monitor.Service.Kvm;
using Monitor.Service.Licensing;
using Monitor.Service.Maintenance;
using Monitor.Service.Rpc;
using Monitor.Service.Runtime;
using Monitor.Service.Sessions;

var builder = Host.CreateApplicationBuilder(args);
// Registers service control manager lifetime support under the service name RCS.Monitor.Service.
builder.Services.AddRcsWindowsService();

// Fails startup on any other platform before any path is resolved or the host is built.
if (!OperatingSystem.IsWindows())
{
    throw new PlatformNotSupportedException("Monitor.Service requires Windows.");
}

var configuredDatabasePath = builder.Configuration["DatabasePath"];
var databasePath = string.IsNullOrWhiteSpace(configuredDatabasePath)
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RCS", "Data", "rcs.db")
    : configuredDatabasePath;
var configuredBackupDirectory = builder.Configuration["Backup:Directory"];
var backupDirectory = string.IsNullOrWhiteSpace(configuredBackupDirectory)
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RCS", "Backups")
    : configuredBackupDirectory;
// Both counts default to 7 when the key is missing; the day count becomes a TimeSpan in the
// retention options below, so 7 gives seven days of backup history.
var backupRetentionCount = builder.Configuration.GetValue("Backup:RetentionCount", 7);
var backupHistoryRetentionDays = builder.Configuration.GetValue("Backup:HistoryRetentionDays", 7);
// A missing DailyRunTime yields 02:00:00, which reaches BackupRetentionOptions unchanged.
var backupDailyRunTime = builder.Configuration.GetValue<TimeSpan?>("Backup:DailyRunTime") ?? TimeSpan.FromHours(2);
// Created eagerly with the resolved path and shared by everything that takes DatabaseInitializer,
// including the backup service below.
builder.Services.AddSingleton(new DatabaseInitializer(databasePath));

var configuredLicensePath = builder.Configuration["License:Path"];
var licensePath = string.IsNullOrWhiteSpace(configuredLicensePath)
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RCS", "License", "license.lic")
    : configuredLicensePath;
var configuredPublicKeyPath = builder.Configuration["License:PublicKeyPath"];
var publicKeyPath = string.IsNullOrWhiteSpace(configuredPublicKeyPath)
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RCS", "License", "public-key.pem")
    : configuredPublicKeyPath;
// Passes the resolved license path, a five-minute interval and the two feature names MONITORING
// and REMOTE_KVM.
builder.Services.AddSingleton(new LicenseRuntimeOptions(licensePath, TimeSpan.FromMinutes(5), new[] { "MONITORING", "REMOTE_KVM" }));
// Built here rather than by the container, because the key path is a plain string the container
// cannot supply.
builder.Services.AddSingleton<ILicenseValidator>(new FileEcdsaLicenseValidator(publicKeyPath));
builder.Services.AddSingleton<IMachineIdProvider, WindowsMachineIdProvider>();
builder.Services.AddSingleton<ILicenseStateStore, SqliteLicenseStateStore>();
builder.Services.AddSingleton<LicenseManagementService>();
// Forwards the interface to the concrete singleton so both resolve to one
// LicenseManagementService; a separate AddSingleton<ILicenseRuntimeService,
// LicenseManagementService>() would create a second instance with its own state.
builder.Services.AddSingleton<ILicenseRuntimeService>(services => services.GetRequiredService<LicenseManagementService>());
// Uses a factory because the directory and retention count are local values, while the initializer
// still comes from the container.
builder.Services.AddSingleton<IDatabaseBackupService>(services => new SqliteDatabaseBackupService(
    services.GetRequiredService<DatabaseInitializer>(),
    backupDirectory,
    backupRetentionCount));
// With the defaults this gives a run time of 02:00 and a history window of TimeSpan.FromDays(7).
builder.Services.AddSingleton(new BackupRetentionOptions(
    backupDailyRunTime,
    TimeSpan.FromDays(backupHistoryRetentionDays)));
builder.Services.AddSingleton<BackupRetentionCoordinator>();

builder.Services.AddSingleton<IDeviceRepository, DeviceRepository>();
builder.Services.AddSingleton<IConsolePreferencesRepository, ConsolePreferencesRepository>();
builder.Services.AddSingleton<IUserRepository, UserRepository>();
builder.Services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
builder.Services.AddSingleton<UserManagementService>();
// Same forwarding pattern, so authentication goes through the one UserManagementService instance.
builder.Services.AddSingleton<IUserAuthenticationService>(services => services.GetRequiredService<UserManagementService>());
builder.Services.AddSingleton<IHistoryStore, HistoryRepository>();
builder.Services.AddSingleton<IAlarmEventStore, AlarmEventRepository>();
builder.Services.AddSingleton<IDeviceCsvReader, DeviceCsvReader>();
builder.Services.AddSingleton<IDeviceCapacityProvider, RuntimeLicenseDeviceCapacityProvider>();
// The factory gets a one-second TimeSpan and a logger typed for TasIo233RClient, both resolved
// when the singleton is first requested.
builder.Services.AddSingleton<Monitor.Core.Interfaces.ITasIoClientFactory>(services => new TasIoClientFactory(
    TimeSpan.FromSeconds(1),
    services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Monitor.Infrastructure.Modbus.TasIo233RClient>>()));
// Polled every second; an offline device is retried every 3 seconds. Three failed polls in a row
// mark a device offline, two good ones online again.
builder.Services.AddSingleton(new DeviceSessionManagerOptions(
    pollingInterval: TimeSpan.FromSeconds(1),
    reconnectInterval: TimeSpan.FromSeconds(3),
    offlineFailureCount: 3,
    onlineSuccessCount: 2));
builder.Services.AddSingleton<DeviceSessionManager>();
// Snapshot readers get the same session manager instance whose polling the options above control.
builder.Services.AddSingleton<IDeviceSessionSnapshotSource>(services => services.GetRequiredService<DeviceSessionManager>());
builder.Services.AddSingleton<IDeviceRuntimeCoordinator, DeviceRuntimeCoordinator>();
builder.Services.AddSingleton<DeviceManagementService>();
builder.Services.AddSingleton<DeviceCsvImportService>();
builder.Services.AddSingleton<HistoryService>();
builder.Services.AddSingleton<LicenseLifecycleCoordinator>();
builder.Services.AddSingleton<ILicenseLifecycleService>(services => services.GetRequiredService<LicenseLifecycleCoordinator>());
// One HttpClient instance is shared by every consumer that takes HttpClient from the container.
builder.Services.AddSingleton(new HttpClient());
// A KVM page counts as ready only when it holds this marker; at most 64 KiB of each answer is
// read.
builder.Services.AddSingleton(new KvmHttpProbeOptions(
    requestTimeout: TimeSpan.FromSeconds(2),
    readyMarkers: new[] { "NanoKVM" },
    maxResponseBytes: KvmHttpProbeOptions.DefaultMaxResponseBytes));
builder.Services.AddSingleton<IKvmHealthProbe, KvmHttpProbe>();
// At most 4 probes run at once, every 10 seconds. Three failed probes in a row mark a KVM offline,
// two good ones online again.
builder.Services.AddSingleton(new KvmHealthCheckerOptions(
    maxConcurrentChecks: 4,
    offlineFailureCount: 3,
    onlineSuccessCount: 2,
    checkInterval: TimeSpan.FromSeconds(10)));
builder.Services.AddSingleton<KvmHealthChecker>();
builder.Services.AddSingleton<MonitoringRuntime>();
builder.Services.AddSingleton<IMonitoringRuntime>(services => services.GetRequiredService<MonitoringRuntime>());
// Integration mode stays off unless Runtime:IntegrationMode is set, and the username and password
// are null when their keys are absent.
builder.Services.AddSingleton(new RuntimeAccessOptions(
    builder.Configuration.GetValue("Runtime:IntegrationMode", false),
    builder.Configuration["Runtime:IntegrationUsername"],
    builder.Configuration["Runtime:IntegrationPassword"]));
builder.Services.AddSingleton<RuntimeIntegrationIdentity>();
builder.Services.AddSingleton<RuntimeSessionService>();
builder.Services.AddSingleton<IRpcAuthorizationService>(services => services.GetRequiredService<RuntimeSessionService>());
builder.Services.AddSingleton<RuntimeRpcDispatcher>();
builder.Services.AddSingleton<IRpcCommandDispatcher>(services => services.GetRequiredService<RuntimeRpcDispatcher>());
builder.Services.AddSingleton<RuntimeSnapshotProvider>();
builder.Services.AddSingleton<IRpcSnapshotProvider>(services => services.GetRequiredService<RuntimeSnapshotProvider>());
// Registered as a ready instance, so both pipe servers below receive the same factory.
builder.Services.AddSingleton<INamedPipeServerFactory>(new WindowsNamedPipeServerFactory());
// Both pipe servers share these limits: frames up to 1 MiB (1,048,576 bytes); the command server
// keeps up to 4096 replies for repeated request ids.
builder.Services.AddSingleton(new RpcServerOptions(
    maxFrameBytes: RpcServerOptions.DefaultMaxFrameBytes,
    requestCacheCapacity: 4096));
builder.Services.AddSingleton<RpcEventHub>();
builder.Services.AddSingleton<IRpcEventPublisher>(services => services.GetRequiredService<RpcEventHub>());
// Both pipe servers are registered as IRpcServer: consumers that take IEnumerable<IRpcServer> get
// both, while a single IRpcServer lookup returns the last one registered, the event server.
builder.Services.AddSingleton<IRpcServer>(services => new NamedPipeCommandServer(
    "RCS.Command.v1",
    services.GetRequiredService<INamedPipeServerFactory>(),
    services.GetRequiredService<IRpcAuthorizationService>(),
    services.GetRequiredService<IRpcCommandDispatcher>(),
    services.GetRequiredService<RpcServerOptions>()));
// Takes RpcEventHub directly while other consumers reach it through IRpcEventPublisher, so
// publishers and this server share one hub.
builder.Services.AddSingleton<IRpcServer>(services => new NamedPipeEventServer(
    "RCS.Events.v1",
    services.GetRequiredService<INamedPipeServerFactory>(),
    services.GetRequiredService<IRpcSnapshotProvider>(),
    services.GetRequiredService<RpcEventHub>(),
    services.GetRequiredService<RpcServerOptions>()));
builder.Services.AddSingleton(new MonitoringRuntimeHostedServiceOptions(TimeSpan.FromSeconds(1)));
// The host starts these hosted services one after another in this order and stops them in reverse,
// so the integration identity and device configuration start before monitoring, RPC and backups.
builder.Services.AddHostedService<RuntimeIntegrationIdentityHostedService>();
builder.Services.AddHostedService<DeviceConfigurationHostedService>();
builder.Services.AddHostedService<LicenseLifecycleHostedService>();
builder.Services.AddHostedService<MonitoringRuntimeHostedService>();
builder.Services.AddHostedService<RuntimeRpcHostedService>();
builder.Services.AddHostedService<BackupRetentionHostedService>();

var host = builder.Build();
// Blocks until the host shuts down, for example on a stop from the service control manager.
host.Run();
