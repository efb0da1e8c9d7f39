/*
 * Immutable value pairing a health status with its consecutive failure and success counts,
 * compared by value.
 */
namespace Monitor.Core.Kvm;

public sealed record KvmHealthStateSnapshot(KvmHealthStatus Status, int ConsecutiveFailures, int ConsecutiveSuccesses);
