using System.IO.Pipes;

namespace Monitor.Service.Rpc;

/// <summary>
/// Creates one server end of a pipe per waiting client; the Windows factory adds the ACL, tests
/// use a plain pipe.
/// </summary>
public interface INamedPipeServerFactory
{
    NamedPipeServerStream Create(string pipeName);
}
