/*
 * Tests the TasIo client that TasIoClientFactory builds. It connects to a local module over TCP,
 * reads three analog voltages in millivolts, and runs a health check. The cases are normal reads,
 * a module that answers with an exception code, and a listener that never answers, which must fail
 * within the configured timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Core.Models;
using Monitor.Infrastructure.Modbus;

namespace Monitor.Tests.FieldDevices;

public sealed class TasIo233RClientTests
{
    /// <summary>
    /// This one-second timeout is what the silent-module test checks against its three-second
    /// bound.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Every client points at loopback on the given port. Only the port changes between tests.
    /// </summary>
    private static Monitor.Core.Interfaces.ITasIoClient Create(int port) =>
        new TasIoClientFactory(Timeout, NullLogger<TasIo233RClient>.Instance)
            .Create(new DeviceConfig("D1", "127.0.0.1", port, 1, 0x04, true, 10));

    [Fact]
    public async Task ReadsTheVoltagesTheModuleHoldsNow()
    {
        await using var module = new TasIoStandIn(IPAddress.Loopback, 0);
        module.Start();
        await using var client = Create(module.Port);
        await client.ConnectAsync();

        // The values are changed before each read. The second read must show the new values, not
        // the earlier ones.
        module.SetValues(5000, 120, 24000);
        var first = await client.ReadVoltagesAsync();
        module.SetValues(0, 9999, 1);
        var second = await client.ReadVoltagesAsync();

        Assert.Equal((5000, 120, 24000), (first.Ai1Mv, first.Ai2Mv, first.Ai3Mv));
        Assert.Equal((0, 9999, 1), (second.Ai1Mv, second.Ai2Mv, second.Ai3Mv));
        Assert.True(await client.CheckHealthAsync());
    }

    [Fact]
    public async Task ExceptionReplyFailsTheReadAndTheHealthCheck()
    {
        await using var module = new TasIoStandIn(IPAddress.Loopback, 0) { ExceptionCode = 4 };
        module.Start();
        await using var client = Create(module.Port);
        await client.ConnectAsync();

        // An exception reply with code 4 fails the read with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ReadVoltagesAsync());
        // The test connects again after the failed read, and only then runs the health check.
        await client.ConnectAsync();
        Assert.False(await client.CheckHealthAsync());
    }

    [Fact]
    public async Task SilentModuleFailsWithinTheTimeout()
    {
        // The listener never accepts, so the connection completes in the backlog but nothing answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            await using var client = Create(((IPEndPoint)silent.LocalEndpoint).Port);
            await client.ConnectAsync();
            var watch = Stopwatch.StartNew();

            await Assert.ThrowsAsync<TimeoutException>(() => client.ReadVoltagesAsync());
            // The bound is three times the timeout, which leaves room for a slow machine.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3), watch.Elapsed.ToString());
        }
        finally
        {
            silent.Stop();
        }
    }
}
