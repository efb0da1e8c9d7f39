// Stands in for a TAS-IO 233R module: a Modbus TCP server whose input registers 0 to 2 hold the
// AI1 to AI3 voltages in millivolts, answering FC04 (read input registers) only.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn;

public sealed class TasIoStandIn : TcpStandIn
{
    private const int ReadInputRegisters = 0x04;
    private readonly ushort[] _values = new ushort[3];

    public TasIoStandIn(IPAddress address, int port = 10123)
        : base(address, port)
    {
    }

    /// <summary>When set, every FC04 request gets this Modbus exception reply, as from a faulty module.</summary>
    public byte? ExceptionCode { get; set; }

    public void SetValues(ushort ai1Mv, ushort ai2Mv, ushort ai3Mv)
    {
        lock (_values)
        {
            _values[0] = ai1Mv;
            _values[1] = ai2Mv;
            _values[2] = ai3Mv;
        }
    }

    protected override async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            // Every read-registers request is 12 bytes: the 7-byte MBAP header, function, address, count.
            var request = new byte[12];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(request, Stopping);
                    var answer = Answer(request);
                    var reply = new byte[7 + answer.Length];
                    request.AsSpan(0, 4).CopyTo(reply); // transaction and protocol ids are echoed
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), (ushort)(answer.Length + 1));
                    reply[6] = request[6];
                    answer.CopyTo(reply, 7);
                    await stream.WriteAsync(reply, Stopping);
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or EndOfStreamException)
            {
            }
        }
    }

    private byte[] Answer(byte[] request)
    {
        var function = request[7];
        var address = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8));
        var count = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(10));
        // Exception 1 is an illegal function, 2 an illegal data address.
        var error = function != ReadInputRegisters ? (byte)1
            : count == 0 || address + count > _values.Length ? (byte)2
            : ExceptionCode;
        if (error is byte code)
        {
            return [(byte)(function | 0x80), code];
        }

        var answer = new byte[2 + count * 2];
        answer[0] = function;
        answer[1] = (byte)(count * 2);
        lock (_values)
        {
            for (var i = 0; i < count; i++)
            {
                BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(2 + i * 2), _values[address + i]);
            }
        }

        return answer;
    }
}
