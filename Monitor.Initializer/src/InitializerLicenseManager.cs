/*
 * Wraps the license management service for the initializer and turns its import and refresh
 * outcomes into step results or a plain validity flag. CreateDefault gives one database
 * initializer to both the device repository and the license state store. It passes the same
 * machine ID provider to the service and to this wrapper, so GetMachineId reports the identity the
 * service checks against. Exceptions other than cancellation become failures or false instead of
 * being thrown.
 */
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Licensing;

namespace Monitor.Initializer;

public sealed class InitializerLicenseManager : IDisposable
{
    private readonly LicenseManagementService _service;
    private readonly IMachineIdProvider _machineIdProvider;

    public InitializerLicenseManager(
        LicenseManagementService service,
        IMachineIdProvider machineIdProvider)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _machineIdProvider = machineIdProvider ?? throw new ArgumentNullException(nameof(machineIdProvider));
    }

    public static InitializerLicenseManager CreateDefault(InitializerPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var initializer = new DatabaseInitializer(paths.DatabasePath);
        var machineIdProvider = new WindowsMachineIdProvider();
        // The runtime options carry the license file path, a five-minute span and the two feature
        // codes MONITORING and REMOTE_KVM.
        return new InitializerLicenseManager(
            new LicenseManagementService(
                new FileEcdsaLicenseValidator(
                    paths.PublicKeyPath),
                machineIdProvider,
                new DeviceRepository(initializer),
                new SqliteLicenseStateStore(initializer),
                new LicenseRuntimeOptions(
                    paths.LicensePath,
                    TimeSpan.FromMinutes(5),
                    [
                        "MONITORING",
                        "REMOTE_KVM"
                    ])),
            machineIdProvider);
    }

    public string GetMachineId()
    {
        return _machineIdProvider.GetMachineId();
    }

    public async Task<InitializationOperationResult> ImportAsync(
        byte[] content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Cancellation is allowed to propagate to the caller; any other exception becomes a
        // failure result that carries its message.
        try
        {
            var result = await _service
                .ImportAsync(content, cancellationToken)
                .ConfigureAwait(false);
            // When the service call completes but rejects the license, the result is a failure
            // that includes the service's status message.
            return result.Imported
                ? InitializationOperationResult.Success("License导入并验证成功。")
                : InitializationOperationResult.Failure($"License验证失败：{result.Status.Message}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return InitializationOperationResult.Failure($"License导入失败：{ex.Message}");
        }
    }

    public async Task<bool> IsValidAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any error during refresh other than cancellation is reported as not valid, so
            // callers receive false rather than an exception.
            var status = await _service.RefreshAsync(cancellationToken).ConfigureAwait(false);
            return status.IsValid;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _service.Dispose();
    }
}
