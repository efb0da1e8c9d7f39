/*
 * Internal record pairing an event type and JSON payload with a sequence number.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace Monitor.Service.Rpc;

internal sealed record RpcPublishedEvent(
    long Sequence,
    string EventType,
    JsonElement Payload);
