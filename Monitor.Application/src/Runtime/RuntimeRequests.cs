/*
 * Immutable records carry the inputs for device and user operations. The device requests and
 * operator creation also take a Now timestamp from the caller, while the two user-by-id requests
 * carry no time.
 */
using Monitor.Application.Devices;

namespace Monitor.Application.Runtime;

public sealed record RuntimeCreateDeviceRequest(
    DeviceDefinition Definition,
    DateTimeOffset Now);

public sealed record RuntimeUpdateDeviceRequest(
    long Id,
    DeviceDefinition Definition,
    DateTimeOffset Now);

public sealed record RuntimeSetDeviceEnabledRequest(
    long Id,
    bool Enabled,
    DateTimeOffset Now);

public sealed record RuntimeDeviceIdRequest(
    long Id,
    DateTimeOffset Now);

/// <summary>
/// Content is a byte array, so the record holds a reference to it, and later writes to that array
/// show through the record.
/// </summary>
public sealed record RuntimeImportCsvRequest(
    string FileName,
    byte[] Content,
    DateTimeOffset Now);

public sealed record RuntimeCreateOperatorRequest(
    string Username,
    string Password,
    DateTimeOffset Now);

public sealed record RuntimeSetUserEnabledRequest(
    long Id,
    bool Enabled);

public sealed record RuntimeResetUserPasswordRequest(
    long Id,
    string Password);
