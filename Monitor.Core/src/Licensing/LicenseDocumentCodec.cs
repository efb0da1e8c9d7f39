/*
 * Converts license payloads to and from UTF-8 JSON bytes, and license documents to and from JSON
 * strings. Both codecs use web defaults (camelCase names, case-insensitive reading) and reject any
 * JSON member that has no matching property. Only the payload codec writes enums as upper
 * snake-case strings and refuses numeric enum values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Monitor.Core.Licensing;

public static class LicensePayloadCodec
{
    /// <summary>
    /// Built once and reused by every call, so the converter setup is not repeated per payload.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    public static byte[] Serialize(LicensePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return JsonSerializer.SerializeToUtf8Bytes(payload, SerializerOptions);
    }

    /// <summary>
    /// Malformed JSON and unknown members throw JsonException, and a literal JSON null is turned
    /// into one as well, so callers never receive null.
    /// </summary>
    public static LicensePayload Deserialize(ReadOnlySpan<byte> payload) =>
        JsonSerializer.Deserialize<LicensePayload>(payload, SerializerOptions)
        ?? throw new JsonException("The license payload is required.");

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseUpper, allowIntegerValues: false) }
        };
    }
}

public static class LicenseDocumentCodec
{
    /// <summary>
    /// With no enum converter, enums in documents use the serializer's default numeric form.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static string Serialize(LicenseDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(document, SerializerOptions);
    }

    public static LicenseDocument Deserialize(string document) =>
        JsonSerializer.Deserialize<LicenseDocument>(document, SerializerOptions)
        ?? throw new JsonException("The license document is required.");
}
