namespace Monitor.Service.Rpc;

/// <summary>
/// Hands one event to every event-pipe subscriber; the payload is serialised as the dispatcher
/// serialises its replies.
/// </summary>
public interface IRpcEventPublisher
{
    void Publish<T>(string eventType, T payload);
}
