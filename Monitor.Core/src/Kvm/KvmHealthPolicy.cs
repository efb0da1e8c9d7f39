/*
 * Raises a communication alert whenever the KVM is not Online, except during PowerOff, so Starting
 * and Degraded also alert.
 */
using Monitor.Core.StateMachine;

namespace Monitor.Core.Kvm;

public static class KvmHealthPolicy
{
    public static bool ShouldShowCommunicationAlert(
        ProductionState productionState,
        KvmHealthStatus kvmStatus)
    {
        return productionState != ProductionState.PowerOff
           && kvmStatus != KvmHealthStatus.Online;
    }
}
