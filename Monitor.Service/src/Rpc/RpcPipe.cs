using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace Monitor.Service.Rpc;

/// <summary>
/// What both pipe servers share: the accept loop and the frame, a 4-byte little-endian length
/// followed by that many bytes of UTF-8 JSON.
/// </summary>
internal static class RpcPipe
{
    public const int SchemaVersion = 1;

    public static async Task AcceptAsync(
        INamedPipeServerFactory pipes,
        string pipeName,
        Func<NamedPipeServerStream, CancellationToken, Task> serve,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var pipe = pipes.Create(pipeName);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            catch (IOException)
            {
                // A client that gave up while connecting breaks only this instance; keep listening.
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            // Not awaited: each client is served on its own, so one slow client does not hold up
            // the next connection.
            _ = ServeClientAsync(pipe, serve, cancellationToken);
        }
    }

    /// <summary>
    /// Reads one frame; null when the client closed the pipe between frames. A length beyond the
    /// limit throws InvalidDataException before any of the body is read.
    /// </summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, int maxFrameBytes, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken)
            .ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        if (read < header.Length)
        {
            throw new EndOfStreamException("The pipe closed inside a frame header.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > maxFrameBytes)
        {
            throw new InvalidDataException($"A frame of {length} bytes exceeds the limit of {maxFrameBytes} bytes.");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return body;
    }

    /// <summary>
    /// Serialises with default options, as the dispatcher writes its replies.
    /// </summary>
    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    public static async Task WriteAsync(Stream stream, byte[] body, CancellationToken cancellationToken)
    {
        // Header and body go out in one write, so a reader never sees a header without its body
        // queued behind it.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task ServeClientAsync(
        NamedPipeServerStream pipe,
        Func<NamedPipeServerStream, CancellationToken, Task> serve,
        CancellationToken cancellationToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                await serve(pipe, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A broken pipe, a bad frame or a shutdown ends only this client's connection;
                // the client reconnects.
            }
        }
    }
}
