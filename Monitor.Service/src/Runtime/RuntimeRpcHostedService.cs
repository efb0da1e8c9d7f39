/*
 * Runs every registered RPC server side by side for the host's lifetime, passing each the host's
 * stopping token. Construction fails if no server is registered, and the returned task faults if
 * any server faults.
 */
using Microsoft.Extensions.Hosting;
using Monitor.Service.Rpc;

namespace Monitor.Service.Runtime;

public sealed class RuntimeRpcHostedService : BackgroundService
{
    private readonly IReadOnlyList<IRpcServer> _servers;

    public RuntimeRpcHostedService(IEnumerable<IRpcServer> servers)
    {
        ArgumentNullException.ThrowIfNull(servers);

        _servers = servers.ToArray();
        if (_servers.Count == 0)
        {
            throw new ArgumentException("At least one RPC server is required.", nameof(servers));
        }
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.WhenAll(_servers.Select(server => server.RunAsync(stoppingToken)));
    }
}
