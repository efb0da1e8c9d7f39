/*
 * Holds an RPC caller's subject identifier together with its role, as a positional record with
 * value equality.
 */
namespace Monitor.Service.Rpc;

public sealed record RpcPrincipal(
    string SubjectId,
    RpcRole Role);
