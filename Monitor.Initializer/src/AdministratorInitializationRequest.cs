using Monitor.Application.Settings;

namespace Monitor.Initializer;

/// <summary>
/// Carries the wizard's input for the first administrator, including the console startup mode to
/// store.
/// </summary>
public sealed record AdministratorInitializationRequest(
    string Username,
    string Password,
    ConsoleStartupMode StartupMode);
