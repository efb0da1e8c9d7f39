/*
 * Checks a signed license document against a machine, the current time, a device count and
 * required features, and reports content problems as an Invalid result rather than an exception.
 * The constructor checks a P-256 public key and stores it as SubjectPublicKeyInfo bytes. Validate
 * bounds and parses the outer JSON envelope, checks its version and algorithm name, and
 * Base64-decodes the payload and signature. It verifies the signature over the raw payload bytes
 * before parsing them. It then applies field, machine, time, device and feature checks in a fixed
 * order and returns the first failure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Monitor.Core.Licensing;

namespace Monitor.Infrastructure.Licensing;

public sealed class EcdsaLicenseValidator : ILicenseValidator
{
    /// <summary>
    /// The document limit is compared with the string's character count before parsing. The payload
    /// limit applies to decoded bytes, before signature verification.
    /// </summary>
    private const int MaximumDocumentLength = 128 * 1024;
    private const int MaximumPayloadLength = 64 * 1024;
    /// <summary>
    /// A P-256 signature in IEEE P1363 form is r and s, each 32 bytes, concatenated.
    /// </summary>
    private const int P256SignatureLength = 64;
    private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Only the key bytes are kept, so each Validate call imports its own ECDsa instance and
    /// disposes it.
    /// </summary>
    private readonly byte[] _subjectPublicKeyInfo;

    public EcdsaLicenseValidator(string publicKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        // This text check rejects PEM without a public-key header, or with any private-key label,
        // before anything is imported.
        if (!publicKeyPem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)
            || publicKeyPem.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The license verifier requires a SubjectPublicKeyInfo public key.",
                nameof(publicKeyPem));
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        var parameters = ecdsa.ExportParameters(includePrivateParameters: false);
        // Both the size and the curve OID must match. For example, a P-384 key reports KeySize 384
        // and is rejected.
        if (ecdsa.KeySize != 256 || !string.Equals(
                parameters.Curve.Oid.Value,
                ECCurve.NamedCurves.nistP256.Oid.Value,
                StringComparison.Ordinal))
        {
            throw new ArgumentException("The license public key must use ECDSA P-256.", nameof(publicKeyPem));
        }

        _subjectPublicKeyInfo = ecdsa.ExportSubjectPublicKeyInfo();
    }

    public LicenseValidationResult Validate(string licenseContent, LicenseValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A bad context is a caller error and throws, while bad license content returns an Invalid
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(context.MachineId);
        ArgumentOutOfRangeException.ThrowIfNegative(context.CurrentDeviceCount);

        if (string.IsNullOrWhiteSpace(licenseContent))
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.MissingLicense);
        }

        // Checking the length first keeps oversized input away from the JSON parser.
        if (licenseContent.Length > MaximumDocumentLength)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.MalformedDocument);
        }

        LicenseDocument document;
        try
        {
            document = LicenseDocumentCodec.Deserialize(licenseContent);
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.MalformedDocument);
        }

        if (document.SchemaVersion != 1)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.UnsupportedDocumentVersion);
        }

        if (!string.Equals(document.Algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.UnsupportedAlgorithm);
        }

        // TryDecode only caps the signature at 64 bytes, so the equality check also rejects a
        // shorter one, such as 48 bytes.
        if (!TryDecode(document.Payload, MaximumPayloadLength, out var payloadBytes)
            || !TryDecode(document.Signature, P256SignatureLength, out var signature)
            || signature.Length != P256SignatureLength)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.MalformedDocument);
        }

        // The payload is parsed only after its signature verifies. Results from this point on
        // carry the parsed payload; earlier results do not.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(_subjectPublicKeyInfo, out _);
        if (!ecdsa.VerifyData(
                payloadBytes,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.InvalidSignature);
        }

        LicensePayload payload;
        try
        {
            payload = LicensePayloadCodec.Deserialize(payloadBytes);
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.MalformedPayload);
        }

        if (payload.SchemaVersion != 1)
        {
            return LicenseValidationResult.Invalid(
                LicenseValidationError.UnsupportedPayloadVersion,
                payload);
        }

        if (!IsStructurallyValid(payload))
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.InvalidPayload, payload);
        }

        // The machine ID comparison ignores case.
        if (!string.Equals(payload.MachineId, context.MachineId, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.MachineMismatch, payload);
        }

        // With a current time of 12:00, an IssuedAt of 12:04 passes and 12:06 returns NotYetValid.
        if (payload.IssuedAt > context.CurrentTime + AllowedClockSkew)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.NotYetValid, payload);
        }

        // ExpiresAt is exclusive, so a current time equal to it counts as expired.
        if (context.CurrentTime >= payload.ExpiresAt)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.Expired, payload);
        }

        // A device count equal to MaxDevices still passes.
        if (context.CurrentDeviceCount > payload.MaxDevices)
        {
            return LicenseValidationResult.Invalid(LicenseValidationError.DeviceLimitExceeded, payload);
        }

        var missingFeatures = FindMissingFeatures(payload.Features, context.RequiredFeatures);
        return missingFeatures.Length == 0
            ? LicenseValidationResult.Valid(payload)
            : LicenseValidationResult.Invalid(
                LicenseValidationError.MissingFeatures,
                payload,
                missingFeatures);
    }

    private static bool TryDecode(string value, int maximumLength, out byte[] bytes)
    {
        // The out value starts empty so that the early return still assigns it.
        bytes = [];
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            bytes = Convert.FromBase64String(value);
            // An oversized decode returns false, although bytes already holds the decoded data.
            return bytes.Length <= maximumLength;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static bool IsStructurallyValid(LicensePayload payload)
    {
        // LicenseId must be a hyphenated GUID in the 36-character "D" format. ExpiresAt must be
        // strictly later than IssuedAt.
        if (!Guid.TryParseExact(payload.LicenseId, "D", out _)
            || !IsText(payload.CustomerName)
            || !IsText(payload.ProjectName)
            || !IsText(payload.MachineId)
            || payload.ExpiresAt <= payload.IssuedAt
            || payload.MaxDevices <= 0
            || !Enum.IsDefined(payload.LicenseType)
            || payload.Features is null)
        {
            return false;
        }

        // Each feature must be text of at most 64 characters. A repeated feature fails because
        // HashSet.Add returns false for it.
        var distinctFeatures = new HashSet<string>(StringComparer.Ordinal);
        return payload.Features.All(feature =>
            IsText(feature, 64)
            && string.Equals(feature, feature.Trim(), StringComparison.Ordinal)
            && distinctFeatures.Add(feature));
    }

    /// <summary>
    /// The default limit is 256 characters. Leading or trailing whitespace and any control
    /// character are rejected.
    /// </summary>
    private static bool IsText(string value, int maximumLength = 256) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= maximumLength
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && !value.Any(char.IsControl);

    /// <summary>
    /// A null or empty required list means nothing is missing. Otherwise, with licensed {A} and
    /// required {C, B, C, A}, the result is [B, C]: deduplicated and ordinally sorted.
    /// </summary>
    private static string[] FindMissingFeatures(
        IReadOnlyCollection<string> licensedFeatures,
        IReadOnlyCollection<string>? requiredFeatures)
    {
        if (requiredFeatures is null || requiredFeatures.Count == 0)
        {
            return [];
        }

        var licensed = licensedFeatures.ToHashSet(StringComparer.Ordinal);
        return requiredFeatures
            .Where(feature => !licensed.Contains(feature))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }
}
