/*
 * Categories of KVM probe failure: None, Connection, Timeout or Unexpected.
 */
namespace Monitor.Core.Kvm;

public enum KvmProbeFailure
{
    None,
    Connection,
    Timeout,
    Unexpected
}
