using System.Security.Cryptography;
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Licensing;

namespace Monitor.Tests.Licensing;

public sealed class EcdsaLicenseValidatorTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose() => _key.Dispose();

    [Fact]
    public void SignedLicenseForThisMachine_IsValid_AtEveryLimit()
    {
        // Issued at the edge of the allowed clock skew, with as many devices as licensed.
        var payload = TestLicense.Payload(Now.AddMinutes(5)) with { MachineId = "test-machine-1" };

        var result = Validate(TestLicense.Sign(_key, payload), deviceCount: 2, ["REMOTE_KVM"]);

        Assert.True(result.IsValid);
        Assert.Equal(payload.LicenseId, result.Payload!.LicenseId);
    }

    [Theory]
    [InlineData("", LicenseValidationError.MissingLicense)]
    [InlineData("{not json", LicenseValidationError.MalformedDocument)]
    [InlineData("algorithm", LicenseValidationError.UnsupportedAlgorithm)]
    [InlineData("otherKey", LicenseValidationError.InvalidSignature)]
    [InlineData("tampered", LicenseValidationError.InvalidSignature)]
    [InlineData("machine", LicenseValidationError.MachineMismatch)]
    [InlineData("future", LicenseValidationError.NotYetValid)]
    [InlineData("expired", LicenseValidationError.Expired)]
    [InlineData("devices", LicenseValidationError.DeviceLimitExceeded)]
    public void FaultyLicense_IsRejectedWithItsReason(string fault, LicenseValidationError expected)
    {
        var payload = TestLicense.Payload(Now.AddDays(-1));
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string document = fault switch
        {
            "algorithm" => TestLicense.Sign(_key, payload, "ECDSA-P384-SHA384"),
            "otherKey" => TestLicense.Sign(otherKey, payload),
            "tampered" => Tamper(TestLicense.Sign(_key, payload)),
            "machine" => TestLicense.Sign(_key, payload with { MachineId = "OTHER-MACHINE" }),
            "future" => TestLicense.Sign(_key, payload with { IssuedAt = Now.AddMinutes(6) }),
            // Expiry is exclusive: at ExpiresAt the licence has run out.
            "expired" => TestLicense.Sign(_key, payload with { ExpiresAt = Now }),
            "devices" => TestLicense.Sign(_key, payload with { MaxDevices = 1 }),
            _ => fault,
        };

        var result = Validate(document, deviceCount: 2);

        Assert.False(result.IsValid);
        Assert.Equal(expected, result.Error);
    }

    [Fact]
    public void MissingFeatures_AreReportedSortedAndOnce()
    {
        var payload = TestLicense.Payload(Now.AddDays(-1)) with { Features = ["MONITORING"] };

        var result = Validate(TestLicense.Sign(_key, payload), 0, ["REMOTE_KVM", "MONITORING", "EXPORT", "REMOTE_KVM"]);

        Assert.Equal(LicenseValidationError.MissingFeatures, result.Error);
        Assert.Equal(["EXPORT", "REMOTE_KVM"], result.MissingFeatures);
    }

    private LicenseValidationResult Validate(string document, int deviceCount, string[]? features = null) =>
        new EcdsaLicenseValidator(_key.ExportSubjectPublicKeyInfoPem())
            .Validate(document, new LicenseValidationContext(TestLicense.MachineId, Now, deviceCount, features));

    /// <summary>
    /// Swaps the signed payload for another one that the signature does not cover.
    /// </summary>
    private static string Tamper(string document)
    {
        var signed = LicenseDocumentCodec.Deserialize(document);
        var payload = LicensePayloadCodec.Deserialize(Convert.FromBase64String(signed.Payload)) with { MaxDevices = 999 };
        return LicenseDocumentCodec.Serialize(signed with { Payload = Convert.ToBase64String(LicensePayloadCodec.Serialize(payload)) });
    }
}
