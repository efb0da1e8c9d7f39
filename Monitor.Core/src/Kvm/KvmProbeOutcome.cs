/*
 * The three probe results that KvmHealthStateEngine.ApplyProbe counts toward Offline or Online.
 */
namespace Monitor.Core.Kvm;

public enum KvmProbeOutcome
{
    Unreachable,
    ReachableNotReady,
    Ready
}
