using System.Buffers.Binary;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Monitor.Core.Interfaces;
using Monitor.Core.Models;

namespace Monitor.Infrastructure.Modbus;

/// <summary>
/// Modbus TCP client for one TAS-IO 233R module. AI1 to AI3 are input registers 0 to 2, each
/// holding its channel's voltage in millivolts. No NuGet package serves Modbus here, so the frames
/// are built by hand.
/// </summary>
public sealed class TasIo233RClient : ITasIoClient
{
    private const ushort FirstAiRegister = 0;
    private const int AiRegisterCount = 3;
    private const int ExceptionFlag = 0x80;

    private readonly TasIoClientOptions _options;
    private readonly ILogger<TasIo233RClient> _logger;
    private TcpClient? _connection;
    private ushort _transactionId;

    public TasIo233RClient(TasIoClientOptions options, ILogger<TasIo233RClient> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        _options = options;
        _logger = logger;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await DisconnectAsync();
        var connection = new TcpClient { NoDelay = true };
        using var timeout = StartTimeout(cancellationToken);
        try
        {
            // An unreachable module would otherwise hold the caller for the OS connect timeout.
            await connection.ConnectAsync(_options.Host, _options.Port, timeout.Token);
        }
        catch (Exception exception)
        {
            connection.Dispose();
            ThrowIfTimedOut(exception, cancellationToken, "connect");
            throw;
        }

        _connection = connection;
    }

    public async Task<TasIoVoltageSample> ReadVoltagesAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connection ?? throw new InvalidOperationException(
            $"TAS-IO {_options.DeviceCode} is not connected.");
        var transactionId = ++_transactionId;
        var request = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(request, transactionId);
        // Bytes 2-3 stay 0 (the Modbus protocol id); 6 bytes follow: unit, function, address, count.
        request[5] = 6;
        request[6] = _options.UnitId;
        request[7] = (byte)_options.FunctionCode;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), FirstAiRegister);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(10), AiRegisterCount);

        using var timeout = StartTimeout(cancellationToken);
        try
        {
            var stream = connection.GetStream();
            await stream.WriteAsync(request, timeout.Token);
            var header = new byte[7];
            await stream.ReadExactlyAsync(header, timeout.Token);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            if (BinaryPrimitives.ReadUInt16BigEndian(header) != transactionId
                || header[2] != 0 || header[3] != 0
                || header[6] != _options.UnitId
                || length is < 3 or > 254)
            {
                throw new InvalidDataException($"TAS-IO {_options.DeviceCode} sent a bad Modbus header.");
            }

            // The length counts the unit id, which is already read.
            var pdu = new byte[length - 1];
            await stream.ReadExactlyAsync(pdu, timeout.Token);
            if (pdu[0] == ((byte)_options.FunctionCode | ExceptionFlag))
            {
                throw new InvalidDataException(
                    $"TAS-IO {_options.DeviceCode} answered Modbus exception {pdu[1]}.");
            }

            if (pdu[0] != (byte)_options.FunctionCode
                || pdu[1] != AiRegisterCount * 2
                || pdu.Length != 2 + AiRegisterCount * 2)
            {
                throw new InvalidDataException($"TAS-IO {_options.DeviceCode} sent a bad Modbus answer.");
            }

            return new TasIoVoltageSample(
                BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(2)),
                BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(4)),
                BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6)),
                DateTimeOffset.Now);
        }
        catch (Exception exception)
        {
            // A late or partial answer would be taken for the next request's, so the connection is
            // dropped and the caller connects afresh.
            await DisconnectAsync();
            _logger.LogWarning(exception, "TAS-IO {DeviceCode} read failed.", _options.DeviceCode);
            ThrowIfTimedOut(exception, cancellationToken, "answer");
            throw;
        }
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await ReadVoltagesAsync(cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return false;
        }
    }

    public Task DisconnectAsync()
    {
        _connection?.Dispose();
        _connection = null;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(DisconnectAsync());
    }

    private CancellationTokenSource StartTimeout(CancellationToken cancellationToken)
    {
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_options.RequestTimeout);
        return timeout;
    }

    private void ThrowIfTimedOut(Exception exception, CancellationToken cancellationToken, string step)
    {
        // Only the caller's own cancellation stays a cancellation; the timer's becomes a timeout.
        if (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"TAS-IO {_options.DeviceCode} did not {step} within {_options.RequestTimeout}.",
                exception);
        }
    }
}
