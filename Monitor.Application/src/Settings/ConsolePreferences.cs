namespace Monitor.Application.Settings;

/// <summary>
/// Contains persisted preferences for how the console behaves before the
/// monitor is ready and as it transitions into runtime presentation.
/// </summary>
/// <param name="StartupMode">Indicates whether the console remains visible during startup.</param>
public sealed record ConsolePreferences(ConsoleStartupMode StartupMode);
