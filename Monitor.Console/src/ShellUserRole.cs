namespace Monitor.Console;

/// <summary>
/// The signed-in user's role as the shell sees it; only Admin may manage the system.
/// </summary>
public enum ShellUserRole
{
    Admin,
    Operator
}
