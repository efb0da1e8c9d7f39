namespace Monitor.Service.Rpc;

/// <summary>
/// A listener that serves clients until the token is cancelled.
/// </summary>
public interface IRpcServer
{
    Task RunAsync(CancellationToken cancellationToken);
}
