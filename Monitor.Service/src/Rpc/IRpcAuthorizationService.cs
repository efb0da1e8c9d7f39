namespace Monitor.Service.Rpc;

/// <summary>
/// Maps a request's session token to the principal the dispatcher checks roles against.
/// </summary>
public interface IRpcAuthorizationService
{
    RpcAuthorizationResult Authorize(RpcCommandRequest request);
}
