/*
 * Turns KVM probe outcomes into a health status with hysteresis. It starts in Starting, needs
 * onlineSuccessCount straight Ready probes for Online and offlineFailureCount straight Unreachable
 * probes for Offline. Degraded comes only from ReportRemoteCapability, and each call returns a
 * snapshot.
 */
namespace Monitor.Core.Kvm;

public sealed class KvmHealthStateEngine
{
    private readonly int _offlineFailureCount;
    private readonly int _onlineSuccessCount;
    private int _consecutiveFailures;
    private int _consecutiveSuccesses;
    private KvmHealthStatus _status = KvmHealthStatus.Starting;

    public KvmHealthStateEngine(
        int offlineFailureCount,
        int onlineSuccessCount)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(
            offlineFailureCount,
            1,
            nameof(offlineFailureCount));

        ArgumentOutOfRangeException.ThrowIfLessThan(
            onlineSuccessCount,
            1,
            nameof(onlineSuccessCount));

        _offlineFailureCount = offlineFailureCount;
        _onlineSuccessCount = onlineSuccessCount;
    }

    public KvmHealthStateSnapshot ApplyProbe(KvmProbeOutcome outcome)
    {
        switch (outcome)
        {
            case KvmProbeOutcome.Ready:
                _consecutiveFailures = 0;
                // Streaks are capped at their thresholds, so they stay bounded however long a run
                // lasts.
                _consecutiveSuccesses = Math.Min(
                    _consecutiveSuccesses + 1,
                    _onlineSuccessCount);

                // Degraded survives Ready probes, and Online stays Online. With onlineSuccessCount
                // 2, Offline then Ready gives Starting, and a second Ready gives Online.
                if (_status != KvmHealthStatus.Degraded)
                {
                    _status = _status == KvmHealthStatus.Online
                        || _consecutiveSuccesses >= _onlineSuccessCount
                        ? KvmHealthStatus.Online
                        : KvmHealthStatus.Starting;
                }

                break;

            case KvmProbeOutcome.ReachableNotReady:
                _consecutiveFailures = 0;
                _consecutiveSuccesses = 0;

                if (_status != KvmHealthStatus.Degraded)
                {
                    _status = KvmHealthStatus.Starting;
                }

                break;

            case KvmProbeOutcome.Unreachable:
                _consecutiveSuccesses = 0;
                _consecutiveFailures = Math.Min(
                    _consecutiveFailures + 1,
                    _offlineFailureCount);

                // Below the threshold the status is kept, so with offlineFailureCount 3 an Online
                // device turns Offline on the third Unreachable.
                if (_consecutiveFailures >= _offlineFailureCount)
                {
                    _status = KvmHealthStatus.Offline;
                }

                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        return Snapshot();
    }

    /// <summary>
    /// True forces Online and fills the success streak; false sets Degraded and leaves the counters
    /// unchanged.
    /// </summary>
    public KvmHealthStateSnapshot ReportRemoteCapability(bool isUsable)
    {
        _status = isUsable
            ? KvmHealthStatus.Online
            : KvmHealthStatus.Degraded;

        if (isUsable)
        {
            _consecutiveFailures = 0;
            _consecutiveSuccesses = _onlineSuccessCount;
        }

        return Snapshot();
    }

    private KvmHealthStateSnapshot Snapshot()
    {
        return new KvmHealthStateSnapshot(
            _status,
            _consecutiveFailures,
            _consecutiveSuccesses);
    }

}
