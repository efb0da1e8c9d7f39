/*
 * Immutable record of stored license presence, integrity result, and optional last trusted time.
 */
namespace Monitor.Infrastructure.Licensing;

public sealed record StoredLicenseState(
    bool Exists,
    bool IntegrityValid,
    DateTimeOffset? LastTrustedTime);
