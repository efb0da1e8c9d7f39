using Monitor.Application.Devices;
using Monitor.Application.Licensing;
using Monitor.Core.Kvm;
using Monitor.Core.Models;
using Monitor.Infrastructure.Modbus;
using Monitor.Service.Kvm;
using Monitor.Service.Runtime;
using Monitor.Service.Sessions;

namespace Monitor.Service.Devices;

/// <summary>
/// Keeps a device's IO session, KVM check and state engine in line with its stored record and
/// the licence.
/// </summary>
public sealed class DeviceRuntimeCoordinator : IDeviceRuntimeCoordinator
{
    private readonly DeviceSessionManager _sessions;
    private readonly KvmHealthChecker _kvm;
    private readonly MonitoringRuntime _runtime;
    private readonly ILicenseRuntimeService _license;

    public DeviceRuntimeCoordinator(
        DeviceSessionManager sessions,
        KvmHealthChecker kvm,
        MonitoringRuntime runtime,
        ILicenseRuntimeService license)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _kvm = kvm ?? throw new ArgumentNullException(nameof(kvm));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public async Task ApplyAsync(DeviceRecord? previous, DeviceRecord current, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A renamed device's old code would otherwise keep polling.
        if (previous is not null && !string.Equals(previous.DeviceCode, current.DeviceCode, StringComparison.OrdinalIgnoreCase))
        {
            await RemoveAsync(previous, cancellationToken);
        }

        if (!current.Enabled || current.DeletedAt.HasValue || !_license.IsBusinessEnabled)
        {
            await RemoveAsync(current, cancellationToken);
            return;
        }

        var definition = current.Configuration;
        // The database stores FC04 for every device, the only read the TAS-IO client frames.
        await _sessions.AddOrReplaceAsync(new DeviceConfig(
            definition.DeviceCode,
            definition.IoIp,
            definition.IoPort,
            (byte)definition.ModbusUnitId,
            (byte)ModbusFunctionCode.ReadInputRegisters,
            true,
            definition.AiRangeMaxVolt));
        await _kvm.AddOrReplaceAsync(new KvmTarget(definition.DeviceCode, new Uri($"http://{definition.KvmIp}/")));
        await _runtime.TrackAsync(definition, cancellationToken);
    }

    public async Task RemoveAsync(DeviceRecord device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        await _sessions.RemoveAsync(device.DeviceCode);
        await _kvm.RemoveAsync(device.DeviceCode);
        await _runtime.UntrackAsync(device.DeviceCode, cancellationToken);
    }

    public async Task<DeviceIoTestResult> TestIoAsync(DeviceRecord device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        var result = await _sessions.TestIoAsync(device.DeviceCode, cancellationToken);
        // The test read is recorded in the session like any poll, so its sample or error is there.
        var session = _sessions.GetSnapshot(device.DeviceCode);
        var sample = result.Success ? session?.LastSample : null;
        return new DeviceIoTestResult(
            result.DeviceCode,
            result.Success,
            result.TestedAt,
            sample?.Ai1Mv,
            sample?.Ai2Mv,
            sample?.Ai3Mv,
            result.Success ? null : session?.LastError);
    }
}
