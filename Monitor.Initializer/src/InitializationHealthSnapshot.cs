/*
 * Holds seven pass/fail checks of the initializer's state and combines them into a single health
 * verdict.
 */
namespace Monitor.Initializer;

public sealed record InitializationHealthSnapshot(
    bool DatabaseExists,
    bool LicenseFileExists,
    bool LicenseValid,
    bool PublicKeyExists,
    bool ServiceRunning,
    bool CommandPipeReachable,
    bool ConsoleStartupConfigured)
{
    /// <summary>
    /// Shared instance with every check set to true, so IsHealthy returns true for it.
    /// </summary>
    public static InitializationHealthSnapshot Healthy { get; } = new(
        DatabaseExists: true,
        LicenseFileExists: true,
        LicenseValid: true,
        PublicKeyExists: true,
        ServiceRunning: true,
        CommandPipeReachable: true,
        ConsoleStartupConfigured: true);

    /// <summary>
    /// True only when all seven flags are true; a single false flag, such as ServiceRunning, makes
    /// the snapshot unhealthy.
    /// </summary>
    public bool IsHealthy =>
        DatabaseExists &&
        LicenseFileExists &&
        LicenseValid &&
        PublicKeyExists &&
        ServiceRunning &&
        CommandPipeReachable &&
        ConsoleStartupConfigured;
}
