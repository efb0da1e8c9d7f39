/*
 * Checks that EcdsaLicenseValidator names the reason for each faulty licence. Every faulty case
 * goes through one validator built on the test trust key and one context for the test machine at a
 * fixed time. A PEM that also holds a private key must be refused with ArgumentException.
 */
using System.Security.Cryptography;
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Licensing;

namespace Monitor.Tests.Licensing;

public sealed class EcdsaLicenseValidatorTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("", LicenseValidationError.MissingLicense)]
    [InlineData("{not json", LicenseValidationError.MalformedDocument)]
    [InlineData("algorithm", LicenseValidationError.UnsupportedAlgorithm)]
    [InlineData("untrusted", LicenseValidationError.InvalidSignature)]
    public void FaultyLicense_IsRejectedWithItsReason(string fault, LicenseValidationError expected)
    {
        var payload = TestLicense.Payload(Now.AddDays(-1));
        // Empty and broken-JSON input are passed as the document itself. The other two cases are
        // well-formed documents signed by a fresh key, and the one labelled with another algorithm
        // expects UnsupportedAlgorithm rather than InvalidSignature.
        string document = fault switch
        {
            "algorithm" => TestLicense.SignUntrusted(payload, "ECDSA-P384-SHA384"),
            "untrusted" => TestLicense.SignUntrusted(payload),
            _ => fault,
        };

        var result = new EcdsaLicenseValidator(TestLicense.TrustedPublicKeyPem)
            .Validate(document, new LicenseValidationContext(TestLicense.MachineId, Now, 0));

        Assert.False(result.IsValid);
        Assert.Equal(expected, result.Error);
    }

    [Fact]
    public void PrivateKeyPem_IsRefusedAsTheCheckKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Throws<ArgumentException>(() => new EcdsaLicenseValidator(key.ExportECPrivateKeyPem() + key.ExportSubjectPublicKeyInfoPem()));
    }
}
