/*
 * Each accepted connection gets its own bounded queue from the hub, then a snapshot envelope
 * carrying the hub's sequence at subscription, then each queued event with its own sequence and
 * type; the envelope's boolean is true only for the snapshot. A connection ends when the hub
 * completes the queue, the token is cancelled, or a snapshot or write throws. The hub subscription
 * is removed on every exit.
 */
using System.IO.Pipes;

namespace Monitor.Service.Rpc;

/// <summary>
/// Serves the event pipe: a full snapshot envelope first, then every published event in order.
/// </summary>
public sealed class NamedPipeEventServer : IRpcServer
{
    public const string SnapshotEventType = "Snapshot";

    private readonly string _pipeName;
    private readonly INamedPipeServerFactory _pipes;
    private readonly IRpcSnapshotProvider _snapshots;
    private readonly RpcEventHub _hub;
    private readonly RpcServerOptions _options;

    public NamedPipeEventServer(
        string pipeName,
        INamedPipeServerFactory pipes,
        IRpcSnapshotProvider snapshots,
        RpcEventHub hub,
        RpcServerOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        _pipes = pipes ?? throw new ArgumentNullException(nameof(pipes));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public Task RunAsync(CancellationToken cancellationToken) =>
        RpcPipe.AcceptAsync(_pipes, _pipeName, ServeAsync, cancellationToken);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        // Subscribed before the snapshot is taken, so no event falls between the two; one that
        // the snapshot already reflects arrives again, which a state update tolerates.
        var queue = _hub.Subscribe(out var sequence);
        try
        {
            var snapshot = await _snapshots.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            // If 41 events were published before Subscribe, the snapshot carries 41 and the first
            // queued event carries 42 or later.
            await WriteAsync(pipe, new RpcEventEnvelope(RpcPipe.SchemaVersion, sequence, SnapshotEventType, true, snapshot), cancellationToken)
                .ConfigureAwait(false);
            // The loop also ends when the hub completes the channel after this client fell a full
            // queue behind, closing the connection.
            await foreach (var published in queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                await WriteAsync(
                        pipe,
                        new RpcEventEnvelope(RpcPipe.SchemaVersion, published.Sequence, published.EventType, false, published.Payload),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Removing a queue the hub already dropped does nothing.
            _hub.Unsubscribe(queue);
        }
    }

    private async Task WriteAsync(Stream pipe, RpcEventEnvelope envelope, CancellationToken cancellationToken)
    {
        var body = RpcPipe.Encode(envelope);
        if (body.Length > _options.MaxFrameBytes)
        {
            // The throw ends only this connection, because RpcPipe's per-client catch swallows it.
            throw new InvalidDataException($"An event of {body.Length} bytes exceeds the limit of {_options.MaxFrameBytes} bytes.");
        }

        await RpcPipe.WriteAsync(pipe, body, cancellationToken).ConfigureAwait(false);
    }
}
