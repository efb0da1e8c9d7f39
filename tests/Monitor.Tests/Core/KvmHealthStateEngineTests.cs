/*
 * Tests KvmHealthStateEngine, which counts streaks of probe outcomes. Moving to Online needs
 * onlineSuccessCount Ready probes in a row, and moving to Offline needs offlineFailureCount
 * Unreachable probes. A report that remote control is not usable holds the state at Degraded.
 */
using Monitor.Core.Kvm;

namespace Monitor.Tests.Core;

public sealed class KvmHealthStateEngineTests
{
    [Fact]
    public void Online_needs_a_ready_streak_and_survives_failures_below_the_offline_count()
    {
        // Two Ready probes in a row reach Online. Two Unreachable probes leave it Online, and the
        // third makes it Offline.
        var engine = new KvmHealthStateEngine(offlineFailureCount: 3, onlineSuccessCount: 2);

        Assert.Equal(KvmHealthStatus.Starting, engine.ApplyProbe(KvmProbeOutcome.Ready).Status);
        Assert.Equal(KvmHealthStatus.Online, engine.ApplyProbe(KvmProbeOutcome.Ready).Status);
        engine.ApplyProbe(KvmProbeOutcome.Unreachable);
        Assert.Equal(KvmHealthStatus.Online, engine.ApplyProbe(KvmProbeOutcome.Unreachable).Status);
        Assert.Equal(KvmHealthStatus.Offline, engine.ApplyProbe(KvmProbeOutcome.Unreachable).Status);
        // From Offline, a reachable endpoint that is not ready gives Starting.
        Assert.Equal(KvmHealthStatus.Starting, engine.ApplyProbe(KvmProbeOutcome.ReachableNotReady).Status);
    }

    [Fact]
    public void Degraded_is_left_only_by_an_unreachable_streak_or_a_usable_report()
    {
        var engine = new KvmHealthStateEngine(offlineFailureCount: 1, onlineSuccessCount: 1);

        engine.ReportRemoteCapability(isUsable: false);
        // While degraded, Ready and ReachableNotReady probes change nothing. With a count of 1, a
        // single Unreachable probe makes it Offline.
        Assert.Equal(KvmHealthStatus.Degraded, engine.ApplyProbe(KvmProbeOutcome.Ready).Status);
        Assert.Equal(KvmHealthStatus.Degraded, engine.ApplyProbe(KvmProbeOutcome.ReachableNotReady).Status);
        Assert.Equal(KvmHealthStatus.Offline, engine.ApplyProbe(KvmProbeOutcome.Unreachable).Status);

        engine.ReportRemoteCapability(isUsable: false);
        // A usable report moves the state straight to Online, without any probe.
        Assert.Equal(KvmHealthStatus.Online, engine.ReportRemoteCapability(isUsable: true).Status);
    }
}
