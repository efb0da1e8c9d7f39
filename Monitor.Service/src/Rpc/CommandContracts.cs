/*
 * Defines the RPC message shapes: command requests and responses, which both carry a RequestId and
 * a JSON payload, sequenced event envelopes, and authorization outcomes whose two factories keep
 * the flag, principal and error code consistent.
 */
using System.Text.Json;

namespace Monitor.Service.Rpc;

public sealed record RpcCommandRequest(
    int SchemaVersion,
    Guid RequestId,
    string Command,
    string? SessionToken,
    JsonElement Payload);

public sealed record RpcCommandResponse(
    int SchemaVersion,
    Guid RequestId,
    bool Success,
    string? ErrorCode,
    JsonElement? Payload);

public sealed record RpcEventEnvelope(
    int SchemaVersion,
    long Sequence,
    string EventType,
    bool IsFullSnapshot,
    JsonElement Payload);

public sealed record RpcAuthorizationResult(
    bool IsAuthorized,
    RpcPrincipal? Principal,
    string? ErrorCode)
{
    public static RpcAuthorizationResult Allow(RpcPrincipal principal)
    {
        // Throws ArgumentNullException on a null principal, so a result built by Allow never lacks
        // one.
        ArgumentNullException.ThrowIfNull(principal);
        return new(true, principal, null);
    }

    public static RpcAuthorizationResult Deny(string errorCode)
    {
        // Rejects null, empty or whitespace codes, so a denial built here always names its reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        return new(false, null, errorCode);
    }
}
