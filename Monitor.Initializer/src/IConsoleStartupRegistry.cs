namespace Monitor.Initializer;

/// <summary>
/// The command that starts the console at logon; Read gives null when none is registered.
/// </summary>
public interface IConsoleStartupRegistry
{
    string? Read();

    void Write(string command);
}
