using System.Security.Cryptography;
using Monitor.Core.Licensing;

namespace Monitor.Tests.Licensing;

/// <summary>
/// Signs test licences with a throwaway key made in the test's memory.
/// </summary>
internal static class TestLicense
{
    public const string MachineId = "TEST-MACHINE-1";

    public static LicensePayload Payload(DateTimeOffset issuedAt) => new(
        1, Guid.NewGuid().ToString("D"), "测试客户", "测试项目", MachineId,
        issuedAt, issuedAt.AddDays(365), 2, LicenseType.Permanent, ["MONITORING", "REMOTE_KVM"]);

    public static string Sign(ECDsa key, LicensePayload payload, string algorithm = LicenseProtocol.EcdsaP256Sha256)
    {
        byte[] bytes = LicensePayloadCodec.Serialize(payload);
        byte[] signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return LicenseDocumentCodec.Serialize(new LicenseDocument(
            1, algorithm, Convert.ToBase64String(bytes), Convert.ToBase64String(signature)));
    }
}

/// <summary>
/// The machine that the test licences are issued for.
/// </summary>
internal sealed class FixedMachineId : IMachineIdProvider
{
    public string GetMachineId() => TestLicense.MachineId;
}
