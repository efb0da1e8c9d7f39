/*
 * Bundles the credentials, console startup mode and license bytes that initialization receives as
 * input.
 */
using Monitor.Application.Settings;

namespace Monitor.Initializer;

public sealed record InitializationRequest(
    string Username,
    string Password,
    ConsoleStartupMode StartupMode,
    byte[] LicenseContent)
{
    /// <summary>
    /// Uses Focus mode; null! leaves Username, Password and LicenseContent null at runtime.
    /// </summary>
    public static InitializationRequest Empty { get; } = new(
        Username: null!,
        Password: null!,
        StartupMode: ConsoleStartupMode.Focus,
        LicenseContent: null!);
}
