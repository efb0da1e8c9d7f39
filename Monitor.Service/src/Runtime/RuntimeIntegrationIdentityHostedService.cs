using Microsoft.Extensions.Hosting;

namespace Monitor.Service.Runtime;

/// <summary>
/// Registered first, so a failed integration identity stops the start before the pipes open.
/// </summary>
public sealed class RuntimeIntegrationIdentityHostedService : IHostedService
{
    private readonly RuntimeIntegrationIdentity _identity;

    public RuntimeIntegrationIdentityHostedService(RuntimeIntegrationIdentity identity)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    public Task StartAsync(CancellationToken cancellationToken) =>
        _identity.EnsureAsync(DateTimeOffset.UtcNow, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
