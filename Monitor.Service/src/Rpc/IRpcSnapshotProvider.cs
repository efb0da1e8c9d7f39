using System.Text.Json;

namespace Monitor.Service.Rpc;

/// <summary>
/// The full state a new event subscriber gets first, so it needs no earlier events.
/// </summary>
public interface IRpcSnapshotProvider
{
    Task<JsonElement> GetSnapshotAsync(CancellationToken cancellationToken);
}
