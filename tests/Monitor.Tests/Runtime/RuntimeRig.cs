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
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Imports;
using Monitor.Infrastructure.Kvm;
using Monitor.Infrastructure.Modbus;
using Monitor.Service.Devices;
using Monitor.Service.Kvm;
using Monitor.Service.Licensing;
using Monitor.Service.Rpc;
using Monitor.Service.Runtime;
using Monitor.Service.Sessions;

namespace Monitor.Tests.Runtime;

/// <summary>
/// The service's monitoring part joined as Program.cs joins it, with short intervals, a settable
/// licence and the events kept for inspection.
/// </summary>
internal sealed class RuntimeRig : IAsyncDisposable
{
    /// <summary>KVM endpoints are http on port 80; the stand-ins listen on this unprivileged one.</summary>
    public const int KvmPort = 18080;

    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);
    private readonly ServiceProvider _services;
    private readonly IHostedService[] _hosted;

    private RuntimeRig(ServiceProvider services)
    {
        _services = services;
        _hosted = services.GetServices<IHostedService>().ToArray();
    }

    public ConcurrentQueue<string> Events => Get<TestEvents>().Types;

    public static async Task<RuntimeRig> StartAsync(DatabaseInitializer database, TestLicense license)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(database);
        services.AddSingleton<ILicenseRuntimeService>(license);
        services.AddSingleton<TestEvents>();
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
        services.AddSingleton<IKvmHealthProbe>(new StandInPortProbe(
            new KvmHttpProbe(new HttpClient(), new KvmHttpProbeOptions(TimeSpan.FromSeconds(1), new[] { "NanoKVM" }))));
        services.AddSingleton(new KvmHealthCheckerOptions(4, 2, 1, Short, TimeSpan.Zero));
        services.AddSingleton<KvmHealthChecker>();
        services.AddSingleton<MonitoringRuntime>();
        services.AddSingleton<IMonitoringRuntime>(provider => provider.GetRequiredService<MonitoringRuntime>());
        services.AddSingleton(new MonitoringRuntimeHostedServiceOptions(Short));
        services.AddHostedService<DeviceConfigurationHostedService>();
        services.AddHostedService<MonitoringRuntimeHostedService>();
        var rig = new RuntimeRig(services.BuildServiceProvider());
        foreach (var hosted in rig._hosted)
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        return rig;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static DeviceDefinition Device(string code, string ioIp, string kvmIp) =>
        new(code, "S1", "W1", "L1", ioIp, 10123, 1, 10, kvmIp, null, null, null, null, 1, 2, 3, 3000, 1000);

    public static TasIoStandIn StartIo(string ip, ushort red, ushort yellow, ushort green)
    {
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

    /// <summary>Waits up to ten seconds for the device's snapshot to match.</summary>
    public async Task<RuntimeDeviceSnapshot> UntilDeviceAsync(string code, Func<RuntimeDeviceSnapshot, bool> match)
    {
        for (var started = DateTime.UtcNow; DateTime.UtcNow - started < TimeSpan.FromSeconds(10); await Task.Delay(20))
        {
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
        foreach (var hosted in _hosted.Reverse())
        {
            await hosted.StopAsync(CancellationToken.None);
        }

        await _services.DisposeAsync();
    }

    private sealed class StandInPortProbe(IKvmHealthProbe probe) : IKvmHealthProbe
    {
        public Task<KvmProbeResult> ProbeAsync(Uri endpoint, CancellationToken cancellationToken = default) =>
            probe.ProbeAsync(new UriBuilder(endpoint) { Port = KvmPort }.Uri, cancellationToken);
    }
}

internal sealed class TestEvents : IRpcEventPublisher
{
    public ConcurrentQueue<string> Types { get; } = new();

    public void Publish<T>(string eventType, T payload) => Types.Enqueue(eventType);
}

/// <summary>
/// The licence as the service checks it: a check (InitializeAsync, RefreshAsync) makes what the
/// test put in OnDisk the Current status.
/// </summary>
internal sealed class TestLicense(int maxDevices) : ILicenseRuntimeService
{
    public RuntimeLicenseStatus OnDisk { get; set; } = new(RuntimeLicenseState.Valid, "OK", MaxDevices: maxDevices);

    public RuntimeLicenseStatus Current { get; private set; } = new(RuntimeLicenseState.Valid, "OK", MaxDevices: maxDevices);

    public bool IsBusinessEnabled => Current.IsValid;

    public Task<RuntimeLicenseStatus> InitializeAsync(CancellationToken cancellationToken = default) => RefreshAsync(cancellationToken);

    public Task<RuntimeLicenseStatus> RefreshAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current = OnDisk);

    public Task<RuntimeLicenseImportResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
