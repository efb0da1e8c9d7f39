using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Monitor.Application.Devices;

namespace Monitor.Service.Rpc;

/// <summary>
/// Serves the command pipe: per connection, one RpcCommandRequest frame in and one
/// RpcCommandResponse frame out, as often as the client sends. Every failure is answered as a
/// response with Success false, an ErrorCode and the message as the payload.
/// </summary>
public sealed class NamedPipeCommandServer : IRpcServer
{
    /// <summary>
    /// Web defaults accept the console's camelCase fields without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _pipeName;
    private readonly INamedPipeServerFactory _pipes;
    private readonly IRpcAuthorizationService _authorization;
    private readonly IRpcCommandDispatcher _dispatcher;
    private readonly RpcServerOptions _options;

    /// <summary>
    /// Replies by request id with a hash of the request they answer; the queue gives the order in
    /// which the oldest reply is dropped once the cache is full.
    /// </summary>
    private readonly Dictionary<Guid, (string Fingerprint, Task<RpcCommandResponse> Response)> _replies = new();
    private readonly Queue<Guid> _replyOrder = new();

    public NamedPipeCommandServer(
        string pipeName,
        INamedPipeServerFactory pipes,
        IRpcAuthorizationService authorization,
        IRpcCommandDispatcher dispatcher,
        RpcServerOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        _pipes = pipes ?? throw new ArgumentNullException(nameof(pipes));
        _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public Task RunAsync(CancellationToken cancellationToken) =>
        RpcPipe.AcceptAsync(_pipes, _pipeName, ServeAsync, cancellationToken);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        while (true)
        {
            byte[]? frame;
            try
            {
                frame = await RpcPipe.ReadAsync(pipe, _options.MaxFrameBytes, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException exception)
            {
                // The oversized body is still in the pipe, so the stream cannot be resynchronised:
                // answer once, then close the connection.
                await RpcPipe.WriteAsync(pipe, RpcPipe.Encode(Failure(Guid.Empty, "frame_too_large", exception.Message)), cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            if (frame is null)
            {
                return;
            }

            var response = await HandleAsync(frame, cancellationToken).ConfigureAwait(false);
            var body = RpcPipe.Encode(response);
            if (body.Length > _options.MaxFrameBytes)
            {
                body = RpcPipe.Encode(Failure(
                    response.RequestId,
                    "response_too_large",
                    $"The reply of {body.Length} bytes exceeds the limit of {_options.MaxFrameBytes} bytes."));
            }

            await RpcPipe.WriteAsync(pipe, body, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<RpcCommandResponse> HandleAsync(byte[] frame, CancellationToken cancellationToken)
    {
        RpcCommandRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<RpcCommandRequest>(frame, RequestJsonOptions);
        }
        catch (JsonException exception)
        {
            return Failure(Guid.Empty, "invalid_request", exception.Message);
        }

        if (request is null)
        {
            return Failure(Guid.Empty, "invalid_request", "The request frame holds no request.");
        }

        if (request.SchemaVersion != RpcPipe.SchemaVersion)
        {
            return Failure(
                request.RequestId,
                "unsupported_schema",
                $"Schema version {request.SchemaVersion} is not supported; expected {RpcPipe.SchemaVersion}.");
        }

        var pending = new TaskCompletionSource<RpcCommandResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var lookup = LookUp(request.RequestId, Convert.ToHexString(SHA256.HashData(frame)), pending.Task);
        if (lookup.HasConflict)
        {
            return Failure(request.RequestId, "conflict", "The request id was already used for a different request.");
        }

        // A retry (say, after a lost reply) gets the first outcome instead of running the command
        // a second time; a retry that arrives while the first is running waits for it.
        if (lookup.Response is not null)
        {
            return await lookup.Response.ConfigureAwait(false);
        }

        var response = await ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        pending.SetResult(response);
        return response;
    }

    private ReplayLookup LookUp(Guid requestId, string fingerprint, Task<RpcCommandResponse> pending)
    {
        lock (_replies)
        {
            if (_replies.TryGetValue(requestId, out var earlier))
            {
                return earlier.Fingerprint == fingerprint
                    ? new ReplayLookup(earlier.Response, HasConflict: false)
                    : new ReplayLookup(null, HasConflict: true);
            }

            if (_replies.Count >= _options.RequestCacheCapacity)
            {
                _replies.Remove(_replyOrder.Dequeue());
            }

            _replies.Add(requestId, (fingerprint, pending));
            _replyOrder.Enqueue(requestId);
            return new ReplayLookup(null, HasConflict: false);
        }
    }

    /// <summary>
    /// Never throws: the cached task must always complete, or retries of this id would wait for
    /// ever.
    /// </summary>
    private async Task<RpcCommandResponse> ExecuteAsync(RpcCommandRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var authorization = _authorization.Authorize(request);
            if (!authorization.IsAuthorized || authorization.Principal is null)
            {
                return Failure(
                    request.RequestId,
                    authorization.ErrorCode ?? "unauthorized",
                    "The session is not valid; sign in again.");
            }

            var payload = await _dispatcher
                .DispatchAsync(request, authorization.Principal, cancellationToken)
                .ConfigureAwait(false);
            return new RpcCommandResponse(RpcPipe.SchemaVersion, request.RequestId, true, null, payload);
        }
        catch (Exception exception)
        {
            return Failure(request.RequestId, ErrorCodeOf(exception), exception.Message);
        }
    }

    private static string ErrorCodeOf(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "unauthorized",
        DeviceValidationException or ArgumentException => "validation",
        DeviceNotFoundException or KeyNotFoundException => "not_found",
        DeviceCodeConflictException or DeviceEndpointConflictException => "conflict",
        JsonException or InvalidDataException => "invalid_request",
        OperationCanceledException => "cancelled",
        InvalidOperationException => "invalid_operation",
        _ => "internal_error"
    };

    private static RpcCommandResponse Failure(Guid requestId, string errorCode, string message) =>
        new(RpcPipe.SchemaVersion, requestId, false, errorCode, JsonSerializer.SerializeToElement(message));
}
