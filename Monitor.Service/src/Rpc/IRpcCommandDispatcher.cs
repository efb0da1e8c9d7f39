using System.Text.Json;

namespace Monitor.Service.Rpc;

/// <summary>
/// Runs one command for an already authorized principal; a refusal or failure is thrown, and the
/// command server turns it into a failed response.
/// </summary>
public interface IRpcCommandDispatcher
{
    Task<JsonElement> DispatchAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken);
}
