/*
 * Error codes license validation can report, from missing or malformed documents through
 * signature, payload, machine, validity period, device limit and features.
 */
namespace Monitor.Core.Licensing;

public enum LicenseValidationError
{
    None,
    MissingLicense,
    MalformedDocument,
    UnsupportedDocumentVersion,
    UnsupportedAlgorithm,
    InvalidSignature,
    MalformedPayload,
    UnsupportedPayloadVersion,
    InvalidPayload,
    MachineMismatch,
    NotYetValid,
    Expired,
    DeviceLimitExceeded,
    MissingFeatures
}
