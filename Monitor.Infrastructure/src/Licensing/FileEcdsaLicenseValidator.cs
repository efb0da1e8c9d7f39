/*
 * Reads the PEM key file on every Validate call and delegates to EcdsaLicenseValidator, so a
 * changed key file takes effect on the next call. A missing file throws instead of returning an
 * Invalid result.
 */
using Monitor.Core.Licensing;

namespace Monitor.Infrastructure.Licensing;

public sealed class FileEcdsaLicenseValidator : ILicenseValidator
{
    private readonly string _publicKeyPath;

    public FileEcdsaLicenseValidator(string publicKeyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPath);
        _publicKeyPath = Path.GetFullPath(publicKeyPath);
    }

    public LicenseValidationResult Validate(string licenseContent, LicenseValidationContext context)
    {
        if (!File.Exists(_publicKeyPath))
        {
            throw new InvalidOperationException("The configured license public key does not exist.");
        }

        return new EcdsaLicenseValidator(File.ReadAllText(_publicKeyPath)).Validate(licenseContent, context);
    }
}
