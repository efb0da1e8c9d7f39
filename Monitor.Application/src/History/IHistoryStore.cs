/*
 * Queries history records with a HistoryQuery and clears them with a HistoryClearRequest, which
 * yields a HistoryClearResult.
 */
namespace Monitor.Application.History;

public interface IHistoryStore
{
    Task<IReadOnlyList<HistoryRecord>> QueryAsync(
        HistoryQuery query,
        CancellationToken cancellationToken = default);

    Task<HistoryClearResult> ClearAsync(
        HistoryClearRequest request,
        CancellationToken cancellationToken = default);
}
