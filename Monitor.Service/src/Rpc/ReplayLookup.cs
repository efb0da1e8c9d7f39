/*
 * Pairs an optional pending RPC command response with a flag that marks a conflict.
 */
namespace Monitor.Service.Rpc;

internal readonly record struct ReplayLookup(
    Task<RpcCommandResponse>? Response,
    bool HasConflict);
