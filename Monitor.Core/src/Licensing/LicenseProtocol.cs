/*
 * Version numbers and the signature algorithm name for the license document format, ECDSA on P-256
 * with SHA-256.
 */
namespace Monitor.Core.Licensing;

public static class LicenseProtocol
{
    public const int CurrentDocumentVersion = 1;
    public const int CurrentPayloadVersion = 1;

    public const string EcdsaP256Sha256 = "ECDSA-P256-SHA256";
}
