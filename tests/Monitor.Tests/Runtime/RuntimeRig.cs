/*
 * Assembles the monitoring runtime in a dependency injection container over a TempDatabase, starts
 * its hosted services, and lets tests resolve and drive its parts. StartAsync registers every part
 * as a singleton, initialises the licence service, then starts the hosted services in registration
 * order. DisposeAsync stops them in reverse order before disposing the container. MonitorAsync
 * starts one device in the session manager, KVM checker and runtime, UntilDeviceAsync drives
 * refreshes until a snapshot matches, and TestEvents keeps the type of each published event.
 */
using System.Collections.Concurrent;
using System.Net;
using DeviceStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Monitor.Application.Alarms;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Licensing;
using Monitor.Application.Runtime;
using Monitor.Core.Interfaces;
using Monitor.Core.Kvm;
using Monitor.Core.Licensing;
using Monitor.Core.Models;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Imports;
using Monitor.Infrastructure.Kvm;
using Monitor.Infrastructure.Licensing;
using Monitor.Infrastructure.Modbus;
using Monitor.Service.Devices;
using Monitor.Service.Kvm;
using Monitor.Service.Licensing;
using Monitor.Service.Rpc;
using Monitor.Service.Runtime;
using Monitor.Service.Sessions;
using Monitor.Tests.Licensing;

namespace Monitor.Tests.Runtime;

/// <summary>
/// The service's monitoring part joined as Program.cs joins it, with short intervals and the events
/// kept for inspection. Its real licence check finds no licence that it trusts, so the tests start
/// monitoring behind it, as DeviceRuntimeCoordinator.ApplyAsync does after the check.
/// </summary>
internal sealed class RuntimeRig : IAsyncDisposable
{
    /// <summary>KVM endpoints are http on port 80; the stand-ins listen on this unprivileged one.</summary>
    public const int KvmPort = 18080;

    /// <summary>
    /// Passed to the session manager, KVM checker and hosted service options.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);
    private readonly ServiceProvider _services;
    private readonly IHostedService[] _hosted;

    private RuntimeRig(ServiceProvider services)
    {
        _services = services;
        // Resolved once, so DisposeAsync stops the same instances that StartAsync started.
        _hosted = services.GetServices<IHostedService>().ToArray();
    }

    public ConcurrentQueue<string> Events => Get<TestEvents>().Types;

    public static async Task<RuntimeRig> StartAsync(TempDatabase database)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(database.Database);
        // The licence path lies in the temp directory, where no file exists at start, so
        // initialisation finds none.
        services.AddSingleton(new LicenseRuntimeOptions(
            Path.Combine(database.Directory, "license.lic"), TimeSpan.FromMinutes(5), ["MONITORING", "REMOTE_KVM"]));
        services.AddSingleton<ILicenseValidator>(new EcdsaLicenseValidator(TestLicense.TrustedPublicKeyPem));
        services.AddSingleton<IMachineIdProvider, FixedMachineId>();
        services.AddSingleton<ILicenseStateStore, SqliteLicenseStateStore>();
        services.AddSingleton<LicenseManagementService>();
        // Both registrations resolve to one LicenseManagementService, so the state initialised in
        // StartAsync is what every consumer of ILicenseRuntimeService reads.
        services.AddSingleton<ILicenseRuntimeService>(provider => provider.GetRequiredService<LicenseManagementService>());
        services.AddSingleton<TestEvents>();
        // Events published by the runtime go to TestEvents, whose queue the Events property
        // exposes.
        services.AddSingleton<IRpcEventPublisher>(provider => provider.GetRequiredService<TestEvents>());
        services.AddSingleton<IDeviceRepository, DeviceRepository>();
        services.AddSingleton<IHistoryStore, HistoryRepository>();
        services.AddSingleton<IAlarmEventStore, AlarmEventRepository>();
        services.AddSingleton<IDeviceCsvReader, DeviceCsvReader>();
        services.AddSingleton<IDeviceCapacityProvider, RuntimeLicenseDeviceCapacityProvider>();
        services.AddSingleton<ITasIoClientFactory>(provider => new TasIoClientFactory(
            TimeSpan.FromMilliseconds(500), provider.GetRequiredService<ILogger<TasIo233RClient>>()));
        services.AddSingleton(new DeviceSessionManagerOptions(Short, Short, 2, 1));
        services.AddSingleton<DeviceSessionManager>();
        services.AddSingleton<IDeviceSessionSnapshotSource>(provider => provider.GetRequiredService<DeviceSessionManager>());
        services.AddSingleton<IDeviceRuntimeCoordinator, DeviceRuntimeCoordinator>();
        services.AddSingleton<DeviceManagementService>();
        services.AddSingleton<DeviceCsvImportService>();
        services.AddSingleton<HistoryService>();
        services.AddSingleton<LicenseLifecycleCoordinator>();
        services.AddSingleton<IKvmHealthProbe>(
            new KvmHttpProbe(new HttpClient(), new KvmHttpProbeOptions(TimeSpan.FromSeconds(1), new[] { "NanoKVM" })));
        services.AddSingleton(new KvmHealthCheckerOptions(4, 2, 1, Short, TimeSpan.Zero));
        services.AddSingleton<KvmHealthChecker>();
        services.AddSingleton<MonitoringRuntime>();
        services.AddSingleton<IMonitoringRuntime>(provider => provider.GetRequiredService<MonitoringRuntime>());
        services.AddSingleton(new MonitoringRuntimeHostedServiceOptions(Short));
        services.AddHostedService<DeviceConfigurationHostedService>();
        services.AddHostedService<MonitoringRuntimeHostedService>();
        var rig = new RuntimeRig(services.BuildServiceProvider());
        // Runs before any hosted service starts, so the licence state is loaded when they begin.
        await rig.Get<LicenseManagementService>().InitializeAsync();
        foreach (var hosted in rig._hosted)
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        return rig;
    }

    /// <summary>
    /// Throws if T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Starts the device's IO session, KVM check and state engine as ApplyAsync does once its
    /// licence check has passed; the KVM endpoint is the stand-in's port.
    /// </summary>
    public async Task MonitorAsync(DeviceDefinition definition)
    {
        // Built from the definition with the unit id cast to byte; the other arguments are fixed.
        await Get<DeviceSessionManager>().AddOrReplaceAsync(new DeviceConfig(
            definition.DeviceCode, definition.IoIp, definition.IoPort, (byte)definition.ModbusUnitId, 0x04, true, definition.AiRangeMaxVolt));
        // The KVM target uses the definition's address with KvmPort.
        await Get<KvmHealthChecker>().AddOrReplaceAsync(new KvmTarget(definition.DeviceCode, new Uri($"http://{definition.KvmIp}:{KvmPort}/")));
        await Get<MonitoringRuntime>().TrackAsync(definition);
    }

    /// <summary>
    /// Every device sits at S1, W1, L1 with IO port 10123, unit 1 and AiRangeMaxVolt 10. Red,
    /// yellow and green are on channels 1, 2 and 3, with thresholds of 3000 and 1000.
    /// </summary>
    public static DeviceDefinition Device(string code, string ioIp, string kvmIp) =>
        new(code, "S1", "W1", "L1", ioIp, 10123, 1, 10, kvmIp, null, null, null, null, 1, 2, 3, 3000, 1000);

    public static TasIoStandIn StartIo(string ip, ushort red, ushort yellow, ushort green)
    {
        // Listens on the given address, so tests on distinct loopback addresses do not meet.
        var io = new TasIoStandIn(IPAddress.Parse(ip));
        io.SetValues(red, yellow, green);
        io.Start();
        return io;
    }

    public static KvmStandIn StartKvm(string ip)
    {
        var kvm = new KvmStandIn(IPAddress.Parse(ip), KvmPort);
        kvm.Start();
        return kvm;
    }

    /// <summary>
    /// Refreshes the runtime, as its hosted service does while licensed, until the device's
    /// snapshot matches, for up to ten seconds.
    /// </summary>
    public async Task<RuntimeDeviceSnapshot> UntilDeviceAsync(string code, Func<RuntimeDeviceSnapshot, bool> match)
    {
        // Waits 20 ms between attempts and gives up once ten seconds have passed since the first,
        // then throws TimeoutException carrying the code.
        for (var started = DateTime.UtcNow; DateTime.UtcNow - started < TimeSpan.FromSeconds(10); await Task.Delay(20))
        {
            // Refreshes directly, so the test does not depend on the hosted service's timer.
            await Get<MonitoringRuntime>().RefreshAsync(DateTimeOffset.Now);
            // SingleOrDefault throws if the code appears twice; a device not yet tracked gives
            // null and the loop goes on.
            var device = (await Get<IMonitoringRuntime>().GetSnapshotAsync()).Devices.SingleOrDefault(item => item.DeviceCode == code);
            if (device is not null && match(device))
            {
                return device;
            }
        }

        throw new TimeoutException(code);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the services in reverse start order.
        foreach (var hosted in _hosted.Reverse())
        {
            await hosted.StopAsync(CancellationToken.None);
        }

        await _services.DisposeAsync();
    }
}

internal sealed class TestEvents : IRpcEventPublisher
{
    public ConcurrentQueue<string> Types { get; } = new();

    /// <summary>
    /// Keeps only the event type, in publish order; the payload is dropped.
    /// </summary>
    public void Publish<T>(string eventType, T payload) => Types.Enqueue(eventType);
}
