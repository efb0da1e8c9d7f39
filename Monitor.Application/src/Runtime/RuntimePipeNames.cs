/*
 * Shared names for the runtime command and event pipes; both ends must match.
 */
namespace Monitor.Application.Runtime;

public static class RuntimePipeNames
{
    public const string Command = "RCS.Command.v1";
    public const string Events = "RCS.Events.v1";
}
