using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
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
/// The service's monitoring part joined as Program.cs joins it, with short intervals, the real
/// licence check over licences signed with a throwaway key, and the events kept for inspection.
/// </summary>
internal sealed class RuntimeRig : IAsyncDisposable
{
    /// <summary>KVM endpoints are http on port 80; the stand-ins listen on this unprivileged one.</summary>
    public const int KvmPort = 18080;

    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ServiceProvider _services;
    private readonly IHostedService[] _hosted;

    private RuntimeRig(ServiceProvider services)
    {
        _services = services;
        _hosted = services.GetServices<IHostedService>().ToArray();
    }

    public ConcurrentQueue<string> Events => Get<TestEvents>().Types;

    /// <summary>Starts with a licence for maxDevices checked, or with none when it is null.</summary>
    public static async Task<RuntimeRig> StartAsync(TempDatabase database, int? maxDevices = 10)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(database.Database);
        services.AddSingleton(new LicenseRuntimeOptions(
            Path.Combine(database.Directory, "license.lic"), TimeSpan.FromMinutes(5), ["MONITORING", "REMOTE_KVM"]));
        services.AddSingleton<ILicenseValidator>(new EcdsaLicenseValidator(Key.ExportSubjectPublicKeyInfoPem()));
        services.AddSingleton<IMachineIdProvider, FixedMachineId>();
        services.AddSingleton<ILicenseStateStore, SqliteLicenseStateStore>();
        services.AddSingleton<LicenseManagementService>();
        services.AddSingleton<ILicenseRuntimeService>(provider => provider.GetRequiredService<LicenseManagementService>());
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
        if (maxDevices is { } max)
        {
            rig.WriteLicense(max, DateTimeOffset.UtcNow.AddDays(1));
        }

        await rig.Get<LicenseManagementService>().InitializeAsync();
        foreach (var hosted in rig._hosted)
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        return rig;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Puts a signed licence where the next check reads it.</summary>
    public void WriteLicense(int maxDevices, DateTimeOffset expiresAt) =>
        File.WriteAllText(Get<LicenseRuntimeOptions>().LicensePath, TestLicense.Sign(Key,
            TestLicense.Payload(DateTimeOffset.UtcNow.AddDays(-2)) with { ExpiresAt = expiresAt, MaxDevices = maxDevices }));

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
