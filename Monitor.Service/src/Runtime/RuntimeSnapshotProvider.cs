using System.Text.Json;
using Monitor.Service.Rpc;

namespace Monitor.Service.Runtime;

/// <summary>
/// The event pipe's first frame: the runtime snapshot, serialised as the dispatcher serialises
/// GetSnapshot's reply, so both read alike.
/// </summary>
public sealed class RuntimeSnapshotProvider : IRpcSnapshotProvider
{
    private readonly IMonitoringRuntime _runtime;

    public RuntimeSnapshotProvider(IMonitoringRuntime runtime)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public async Task<JsonElement> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        var snapshot = await _runtime.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.SerializeToElement(snapshot);
    }
}
