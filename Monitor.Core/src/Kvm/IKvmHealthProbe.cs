/*
 * Probes a KVM endpoint URI asynchronously, returning a KvmProbeResult.
 */
namespace Monitor.Core.Kvm;

public interface IKvmHealthProbe
{
    Task<KvmProbeResult> ProbeAsync(
        Uri endpoint,
        CancellationToken cancellationToken = default);
}
