namespace Monitor.Console;

/// <summary>
/// Invalid is zero, so the console treats the licence as invalid until the service says otherwise.
/// </summary>
public enum ConsoleLicenseState
{
    Invalid,
    Valid
}

/// <summary>
/// The licence as the service reports it, with the message the licence screen shows.
/// </summary>
public sealed record ConsoleLicenseStatus(ConsoleLicenseState State, string Message);
