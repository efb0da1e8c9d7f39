using System.Text.Json;
using System.Threading.Channels;

namespace Monitor.Service.Rpc;

/// <summary>
/// Numbers each published event and hands it to every event-pipe subscriber's own bounded queue.
/// </summary>
public sealed class RpcEventHub : IRpcEventPublisher
{
    private const int SubscriberQueueCapacity = 1024;

    private readonly object _gate = new();
    private readonly List<Channel<RpcPublishedEvent>> _subscribers = new();
    private long _sequence;

    public void Publish<T>(string eventType, T payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        var element = JsonSerializer.SerializeToElement(payload);
        lock (_gate)
        {
            var published = new RpcPublishedEvent(++_sequence, eventType, element);
            foreach (var subscriber in _subscribers.ToArray())
            {
                // A subscriber that falls a whole queue behind is dropped rather than let the
                // publisher (the monitoring loop) wait; its connection closes and the client's
                // reconnect starts again from a full snapshot.
                if (!subscriber.Writer.TryWrite(published))
                {
                    subscriber.Writer.TryComplete();
                    _subscribers.Remove(subscriber);
                }
            }
        }
    }

    /// <summary>
    /// The sequence returned is the last one published before the queue existed, so every event
    /// the queue receives is numbered after it.
    /// </summary>
    internal Channel<RpcPublishedEvent> Subscribe(out long sequence)
    {
        var channel = Channel.CreateBounded<RpcPublishedEvent>(
            new BoundedChannelOptions(SubscriberQueueCapacity) { SingleReader = true });
        lock (_gate)
        {
            _subscribers.Add(channel);
            sequence = _sequence;
        }

        return channel;
    }

    internal void Unsubscribe(Channel<RpcPublishedEvent> channel)
    {
        lock (_gate)
        {
            _subscribers.Remove(channel);
        }
    }
}
