/*
 * Reads the stored console preferences and updates just the startup mode, with a caller-supplied
 * update time.
 */
namespace Monitor.Application.Settings;

public interface IConsolePreferencesRepository
{
    Task<ConsolePreferences> GetAsync(CancellationToken cancellationToken = default);

    Task SetStartupModeAsync(
        ConsoleStartupMode startupMode,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default);
}
