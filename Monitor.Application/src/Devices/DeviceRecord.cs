namespace Monitor.Application.Devices;

/// <summary>
/// A stored device. HasHistory is read from the database (any alarm or event row), so a record
/// built from inputs keeps false until it is read again.
/// </summary>
public sealed record DeviceRecord(
    long Id,
    DeviceDefinition Configuration,
    bool Enabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DeletedAt)
{
    public bool HasHistory { get; init; }

    public string DeviceCode => Configuration.DeviceCode;
}

public sealed record DeviceDeleteResult(DeviceDeleteOutcome Outcome, DeviceRecord Device);

/// <summary>
/// One read through the device's live IO session; the voltages are null when the read failed.
/// </summary>
public sealed record DeviceIoTestResult(
    string DeviceCode,
    bool Success,
    DateTimeOffset TestedAt,
    int? Ai1Mv,
    int? Ai2Mv,
    int? Ai3Mv,
    string? Error);
