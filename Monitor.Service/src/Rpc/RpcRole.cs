namespace Monitor.Service.Rpc;

/// <summary>
/// Anonymous is zero, so a caller without a session token has no rights beyond the anonymous
/// commands.
/// </summary>
public enum RpcRole
{
    Anonymous,
    Operator,
    Administrator
}
