/*
 * Which view the console opens on at startup: focus or dashboard.
 */
namespace Monitor.Application.Settings;

public enum ConsoleStartupMode
{
    Focus,
    Dashboard
}
