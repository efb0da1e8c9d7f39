namespace Monitor.Application.Licensing;

/// <summary>
/// The licence as the service last checked it, with the message a user is shown; the licence's
/// own fields are set only when the document could be read.
/// </summary>
public sealed record RuntimeLicenseStatus(
    RuntimeLicenseState State,
    string Message,
    string? LicenseId = null,
    string? CustomerName = null,
    DateTimeOffset? ExpiresAt = null,
    int MaxDevices = 0)
{
    public bool IsValid => State == RuntimeLicenseState.Valid;
}

public sealed record RuntimeLicenseImportResult(bool Imported, RuntimeLicenseStatus Status);
