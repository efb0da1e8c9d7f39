/*
 * Implements the history client for the case where the service cannot be used. Queries yield no
 * records, so the list simply shows as empty, while export and clear fault with
 * InvalidOperationException when awaited.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Monitor.Application.History;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

internal sealed class UnavailableHistoryClient : IHistoryClient
{
    public ValueTask<IReadOnlyList<HistoryRecord>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken) =>
        ValueTask.FromResult<IReadOnlyList<HistoryRecord>>([]);

    public ValueTask<byte[]> ExportCsvAsync(HistoryQuery query, CancellationToken cancellationToken) =>
        ValueTask.FromException<byte[]>(Unavailable());

    public ValueTask<HistoryClearResult> ClearAsync(HistoryClearRequest request, CancellationToken cancellationToken) =>
        ValueTask.FromException<HistoryClearResult>(Unavailable());

    /// <summary>
    /// Fully qualified because this file has no using System directive.
    /// </summary>
    private static System.InvalidOperationException Unavailable() =>
        new("History service is unavailable.");
}
