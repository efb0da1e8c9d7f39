using Monitor.Application.Licensing;

namespace Monitor.Service.Licensing;

/// <summary>
/// Reads the current licence status and imports the bytes of a licence file.
/// </summary>
public interface ILicenseLifecycleService
{
    RuntimeLicenseStatus Current { get; }

    Task<RuntimeLicenseImportResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default);
}
