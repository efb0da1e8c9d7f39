/*
 * Validates license text, which may be null, against a context and returns a result.
 */
namespace Monitor.Core.Licensing;

public interface ILicenseValidator
{
    LicenseValidationResult Validate(
        string? licenseContent,
        LicenseValidationContext context);
}
