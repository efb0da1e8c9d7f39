using System.Security.Cryptography;
using Monitor.Core.Licensing;

namespace Monitor.Tests.Licensing;

/// <summary>
/// Licences for tests, which all begin behind the check: the key that the check trusts has its
/// private half dropped as soon as it is made, so nothing here can sign a licence it accepts.
/// </summary>
internal static class TestLicense
{
    public const string MachineId = "TEST-MACHINE-1";

    public static string TrustedPublicKeyPem { get; } = MakePublicKeyPem();

    public static LicensePayload Payload(DateTimeOffset issuedAt) => new(
        1, Guid.NewGuid().ToString("D"), "测试客户", "测试项目", MachineId,
        issuedAt, issuedAt.AddDays(365), 2, LicenseType.Permanent, ["MONITORING", "REMOTE_KVM"]);

    /// <summary>Signs with a fresh key that no check trusts.</summary>
    public static string SignUntrusted(LicensePayload payload, string algorithm = LicenseProtocol.EcdsaP256Sha256)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] bytes = LicensePayloadCodec.Serialize(payload);
        byte[] signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return LicenseDocumentCodec.Serialize(new LicenseDocument(
            1, algorithm, Convert.ToBase64String(bytes), Convert.ToBase64String(signature)));
    }

    private static string MakePublicKeyPem()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return key.ExportSubjectPublicKeyInfoPem();
    }
}

/// <summary>
/// The machine that the test licences are issued for.
/// </summary>
internal sealed class FixedMachineId : IMachineIdProvider
{
    public string GetMachineId() => TestLicense.MachineId;
}
