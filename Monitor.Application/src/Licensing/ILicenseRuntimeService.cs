/*
 * Exposes the current license status and a business-enabled flag, and offers initialize, refresh
 * and raw-byte import operations.
 */
namespace Monitor.Application.Licensing;

public interface ILicenseRuntimeService
{
    bool IsBusinessEnabled { get; }
    RuntimeLicenseStatus Current { get; }

    Task<RuntimeLicenseStatus> InitializeAsync(CancellationToken cancellationToken = default);
    Task<RuntimeLicenseStatus> RefreshAsync(CancellationToken cancellationToken = default);
    Task<RuntimeLicenseImportResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default);
}
