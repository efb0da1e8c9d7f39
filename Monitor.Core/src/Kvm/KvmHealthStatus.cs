/*
 * Health states a KVM connection can have, as set by KvmHealthStateEngine.
 */
namespace Monitor.Core.Kvm;

public enum KvmHealthStatus
{
    Offline,
    Starting,
    Online,
    Degraded
}
