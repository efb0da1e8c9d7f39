using Monitor.Application.Licensing;
using Monitor.Core.Licensing;

namespace Monitor.Infrastructure.Licensing;

/// <summary>
/// The last licence check and the last trusted time; the machine id keys the MAC that guards the
/// trusted time, so a row edited or copied from another machine reads as IntegrityValid false.
/// </summary>
public interface ILicenseStateStore
{
    Task<StoredLicenseState> ReadAsync(string machineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null trustedTime keeps the stored trusted time (and its MAC) as it is.
    /// </summary>
    Task SaveAsync(
        string machineId,
        RuntimeLicenseState status,
        LicenseValidationError validationError,
        string? licenseId,
        DateTimeOffset? trustedTime,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default);
}
