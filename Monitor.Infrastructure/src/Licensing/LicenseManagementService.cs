using System.Security.Cryptography;
using System.Text;
using Monitor.Application.Devices;
using Monitor.Application.Licensing;
using Monitor.Core.Licensing;

namespace Monitor.Infrastructure.Licensing;

/// <summary>
/// Checks the licence file and keeps the result as Current, which gates the monitoring work and
/// gives the device capacity. Checks and imports run one at a time, so an import and a periodic
/// refresh never interleave their file and state writes.
/// </summary>
public sealed class LicenseManagementService : ILicenseRuntimeService, IDisposable
{
    private readonly ILicenseValidator _validator;
    private readonly IMachineIdProvider _machineIdProvider;
    private readonly IDeviceRepository _devices;
    private readonly ILicenseStateStore _stateStore;
    private readonly LicenseRuntimeOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile RuntimeLicenseStatus _current = new(RuntimeLicenseState.Invalid, "License尚未检查");

    public LicenseManagementService(
        ILicenseValidator validator,
        IMachineIdProvider machineIdProvider,
        IDeviceRepository devices,
        ILicenseStateStore stateStore,
        LicenseRuntimeOptions options)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _machineIdProvider = machineIdProvider ?? throw new ArgumentNullException(nameof(machineIdProvider));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public bool IsBusinessEnabled => _current.IsValid;

    public RuntimeLicenseStatus Current => _current;

    public Task<RuntimeLicenseStatus> InitializeAsync(CancellationToken cancellationToken = default) =>
        RefreshAsync(cancellationToken);

    public async Task<RuntimeLicenseStatus> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? content = File.Exists(_options.LicensePath)
                ? Encoding.UTF8.GetString(await File.ReadAllBytesAsync(_options.LicensePath, cancellationToken).ConfigureAwait(false))
                : null;
            LicenseCheck check = await CheckAsync(content, cancellationToken).ConfigureAwait(false);
            await SaveAsync(check, cancellationToken).ConfigureAwait(false);
            _current = check.Status;
            return check.Status;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RuntimeLicenseImportResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LicenseCheck check = await CheckAsync(Encoding.UTF8.GetString(content), cancellationToken).ConfigureAwait(false);
            // A rejected licence leaves the installed file and Current as they were.
            if (!check.Status.IsValid)
            {
                return new RuntimeLicenseImportResult(false, check.Status);
            }

            // Written beside the target and moved over it, so a reader never sees half a file.
            Directory.CreateDirectory(Path.GetDirectoryName(_options.LicensePath)!);
            string temporaryPath = _options.LicensePath + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, _options.LicensePath, overwrite: true);
            await SaveAsync(check, cancellationToken).ConfigureAwait(false);
            _current = check.Status;
            return new RuntimeLicenseImportResult(true, check.Status);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();

    private async Task<LicenseCheck> CheckAsync(string? content, CancellationToken cancellationToken)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string machineId;
        try
        {
            machineId = _machineIdProvider.GetMachineId();
        }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException)
        {
            return new LicenseCheck(
                new RuntimeLicenseStatus(RuntimeLicenseState.ConfigurationError, "读取MachineId失败：" + exception.Message),
                null, LicenseValidationError.None, null);
        }

        // The trusted time is checked before the licence, so neither an edited state row nor a
        // clock set back can make an expired licence pass.
        StoredLicenseState stored = await _stateStore.ReadAsync(machineId, cancellationToken).ConfigureAwait(false);
        if (!stored.IntegrityValid)
        {
            return new LicenseCheck(
                new RuntimeLicenseStatus(RuntimeLicenseState.TrustedTimeInvalid, "License可信时间记录无效（被修改或不属于本机）"),
                machineId, LicenseValidationError.None, null);
        }

        if (stored.LastTrustedTime is { } trusted && trusted - now > _options.ClockRollbackTolerance)
        {
            return new LicenseCheck(
                new RuntimeLicenseStatus(
                    RuntimeLicenseState.ClockRollback,
                    $"系统时间早于上次可信时间{trusted.ToLocalTime():yyyy-MM-dd HH:mm}，请校正系统时间"),
                machineId, LicenseValidationError.None, null);
        }

        if (content is null)
        {
            return new LicenseCheck(
                new RuntimeLicenseStatus(RuntimeLicenseState.Missing, "未找到License，请导入本机License"),
                machineId, LicenseValidationError.MissingLicense, null);
        }

        int deviceCount = (await _devices.ListAsync(includeDeleted: false, cancellationToken).ConfigureAwait(false)).Count;
        LicenseValidationResult result;
        try
        {
            result = _validator.Validate(
                content,
                new LicenseValidationContext(machineId, now, deviceCount, _options.RequiredFeatures));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException
            or CryptographicException or IOException or UnauthorizedAccessException)
        {
            return new LicenseCheck(
                new RuntimeLicenseStatus(RuntimeLicenseState.ConfigurationError, "License公钥无法加载，请检查公钥配置"),
                machineId, LicenseValidationError.None, null);
        }

        (RuntimeLicenseState state, string message) = result.Error switch
        {
            LicenseValidationError.None => (RuntimeLicenseState.Valid, "License有效"),
            LicenseValidationError.MissingLicense => (RuntimeLicenseState.Missing, "License内容为空"),
            LicenseValidationError.UnsupportedAlgorithm => (RuntimeLicenseState.Invalid, "License签名算法不受支持"),
            LicenseValidationError.InvalidSignature => (RuntimeLicenseState.Invalid, "License签名无效"),
            LicenseValidationError.MachineMismatch => (RuntimeLicenseState.MachineMismatch, "License不属于本机（MachineId不匹配）"),
            LicenseValidationError.NotYetValid => (RuntimeLicenseState.Invalid, "License尚未生效"),
            LicenseValidationError.Expired => (RuntimeLicenseState.Expired, "License已过期"),
            LicenseValidationError.DeviceLimitExceeded => (RuntimeLicenseState.Invalid, $"设备数量{deviceCount}超过License上限{result.Payload?.MaxDevices}"),
            LicenseValidationError.MissingFeatures => (RuntimeLicenseState.Invalid, "License缺少功能：" + string.Join("、", result.MissingFeatures)),
            _ => (RuntimeLicenseState.Invalid, "License文件格式无效"),
        };
        LicensePayload? payload = result.Payload;
        // The trusted time never moves back, so clock steps within the tolerance cannot add up.
        DateTimeOffset trustedTime = stored.LastTrustedTime > now ? stored.LastTrustedTime.Value : now;
        return new LicenseCheck(
            new RuntimeLicenseStatus(state, message, payload?.LicenseId, payload?.CustomerName, payload?.ExpiresAt, payload?.MaxDevices ?? 0),
            machineId,
            result.Error,
            result.IsValid ? trustedTime : (DateTimeOffset?)null);
    }

    private Task SaveAsync(LicenseCheck check, CancellationToken cancellationToken) =>
        // Without a machine id there is no MAC key, so nothing is recorded.
        check.MachineId is null
            ? Task.CompletedTask
            : _stateStore.SaveAsync(
                check.MachineId,
                check.Status.State,
                check.Error,
                check.Status.LicenseId,
                check.TrustedTime,
                DateTimeOffset.UtcNow,
                cancellationToken);

    private sealed record LicenseCheck(
        RuntimeLicenseStatus Status,
        string? MachineId,
        LicenseValidationError Error,
        DateTimeOffset? TrustedTime);
}
