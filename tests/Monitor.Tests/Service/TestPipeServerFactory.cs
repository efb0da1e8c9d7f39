using System.IO.Pipes;
using Monitor.Service.Rpc;

namespace Monitor.Tests.Service;

/// <summary>
/// A plain pipe in place of the Windows ACL one, so the servers run here.
/// </summary>
public sealed class TestPipeServerFactory : INamedPipeServerFactory
{
    public NamedPipeServerStream Create(string pipeName) => new(
        pipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);
}
