// Stands in for a KVM's web endpoint: answers every HTTP request with 200 and a page that holds the
// ready marker (the service is configured with "NanoKVM").
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceStandIn;

public sealed class KvmStandIn : TcpStandIn
{
    private readonly byte[] _response;

    public KvmStandIn(IPAddress address, int port = 80, string readyMarker = "NanoKVM")
        : base(address, port)
    {
        var page = Encoding.UTF8.GetBytes($"<html><head><title>{readyMarker}</title></head><body>{readyMarker}</body></html>");
        _response = [.. Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n"), .. page];
    }

    protected override async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var request = new byte[8192];
            var filled = 0;
            try
            {
                // The answer never depends on the request, so reading up to the blank line that
                // ends its headers is enough.
                while (filled < request.Length
                    && !Encoding.ASCII.GetString(request, 0, filled).Contains("\r\n\r\n", StringComparison.Ordinal))
                {
                    var read = await stream.ReadAsync(request.AsMemory(filled), Stopping);
                    if (read == 0)
                    {
                        return;
                    }

                    filled += read;
                }

                await stream.WriteAsync(_response, Stopping);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
            }
        }
    }
}
