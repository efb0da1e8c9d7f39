// The listening part that both device stand-ins share: accepts connections on one address and
// port and serves each on its own until the stand-in is disposed.
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn;

public abstract class TcpStandIn(IPAddress address, int port) : IAsyncDisposable
{
    private readonly TcpListener _listener = new(address, port);
    private readonly CancellationTokenSource _stop = new();
    private Task _accepting = Task.CompletedTask;

    /// <summary>The bound port, which differs from the one given when that was 0.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    protected CancellationToken Stopping => _stop.Token;

    public void Start()
    {
        _listener.Start();
        _accepting = AcceptAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accepting;
    }

    protected abstract Task ServeAsync(TcpClient client);

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }
}
