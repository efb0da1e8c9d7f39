/*
 * Asynchronous, disposable client that connects, reads voltage samples, checks health and
 * disconnects, with cancellation on every call but disconnect.
 */
using Monitor.Core.Models;

namespace Monitor.Core.Interfaces;

public interface ITasIoClient : IAsyncDisposable
{
    Task ConnectAsync(
        CancellationToken cancellationToken = default);

    Task<TasIoVoltageSample> ReadVoltagesAsync(
        CancellationToken cancellationToken = default);

    Task<bool> CheckHealthAsync(
        CancellationToken cancellationToken = default);

    Task DisconnectAsync();
}
