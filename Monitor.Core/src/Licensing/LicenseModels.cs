/*
 * Licensing records: the stored document (algorithm, encoded payload string and signature), the
 * decoded license terms, the machine, time and device-count context a check runs against, and the
 * check's result. The result factories keep IsValid consistent with Error.
 */
using System;
using System.Collections.Generic;

namespace Monitor.Core.Licensing;

public sealed record LicensePayload(
    int SchemaVersion,
    string LicenseId,
    string CustomerName,
    string ProjectName,
    string MachineId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int MaxDevices,
    LicenseType LicenseType,
    string[] Features);

public sealed record LicenseDocument(
    int SchemaVersion,
    string Algorithm,
    string Payload,
    string Signature);

public sealed record LicenseValidationContext(
    string MachineId,
    DateTimeOffset CurrentTime,
    int CurrentDeviceCount,
    IReadOnlyCollection<string>? RequiredFeatures = null);

public sealed record LicenseValidationResult(
    bool IsValid,
    LicenseValidationError Error,
    LicensePayload? Payload,
    IReadOnlyList<string> MissingFeatures)
{
    /// <summary>
    /// A valid result from this factory always carries the non-null payload and an empty
    /// missing-features list.
    /// </summary>
    public static LicenseValidationResult Valid(LicensePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return new LicenseValidationResult(true, LicenseValidationError.None, payload, []);
    }

    /// <summary>
    /// Error None is rejected, so an invalid result always names a reason. A null missing-features
    /// argument becomes an empty array, so results from this factory never hold a null list.
    /// </summary>
    public static LicenseValidationResult Invalid(
        LicenseValidationError error,
        LicensePayload? payload = null,
        IReadOnlyList<string>? missingFeatures = null)
    {
        if (error == LicenseValidationError.None)
        {
            throw new ArgumentOutOfRangeException(nameof(error));
        }

        return new LicenseValidationResult(
            false,
            error,
            payload,
            missingFeatures ?? Array.Empty<string>());
    }
}
