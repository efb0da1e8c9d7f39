/*
 * Tests KvmHttpProbe against a local HTTP endpoint and against a port with nothing listening. A
 * page holding one of the configured markers counts as Ready, and a refused connection counts as
 * Unreachable.
 */
using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using Monitor.Core.Kvm;
using Monitor.Infrastructure.Kvm;

namespace Monitor.Tests.FieldDevices;

public sealed class KvmHttpProbeTests
{
    /// <summary>
    /// One probe with a 2-second timeout is shared by all the tests. "NanoKVM" is its only ready
    /// marker.
    /// </summary>
    private static readonly KvmHttpProbe Probe = new(
        new HttpClient(),
        new KvmHttpProbeOptions(TimeSpan.FromSeconds(2), new[] { "NanoKVM" }));

    [Theory]
    [InlineData("NanoKVM", KvmProbeOutcome.Ready)]
    [InlineData("Booting", KvmProbeOutcome.ReachableNotReady)]
    public async Task ReadyOnlyWhenThePageHoldsAReadyMarker(string pageMarker, KvmProbeOutcome expected)
    {
        // Port 0 lets the operating system choose a free port.
        await using var endpoint = new KvmStandIn(IPAddress.Loopback, 0, pageMarker);
        endpoint.Start();

        var result = await Probe.ProbeAsync(new Uri($"http://127.0.0.1:{endpoint.Port}/"));

        // Both pages answer with status 200; only the marker decides the outcome.
        Assert.Equal(new KvmProbeResult(expected, HttpStatusCode.OK, KvmProbeFailure.None), result);
    }

    [Fact]
    public async Task ClosedPortIsUnreachableByConnection()
    {
        // Takes a free port and then stops listening, so a connection to it is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await Probe.ProbeAsync(new Uri($"http://127.0.0.1:{closedPort}/"));

        // A refused connection is reported as Unreachable, with Connection as the failure.
        Assert.Equal(KvmProbeResult.Unreachable(KvmProbeFailure.Connection), result);
    }
}
