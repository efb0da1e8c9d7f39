/*
 * Keeps one background polling loop and one device client per device code, with codes matched
 * ignoring case. Each loop connects, reads the voltages, records a snapshot whose Online or
 * Offline status changes only after a run of results, and then waits the polling or reconnect
 * interval. A configuration change replaces a session by stopping its loop and disposing its
 * client before the new one starts. A per-session gate lets an on-demand IO test share the
 * connection with the loop without overlapping reads, and readers get the latest snapshot through
 * GetSnapshot.
 */
using System.Collections.Concurrent;
using Monitor.Core.Interfaces;
using Monitor.Core.Models;

namespace Monitor.Service.Sessions;

/// <summary>
/// One polling loop per live device. The container disposes the manager with the host, which stops
/// every loop and closes its connection.
/// </summary>
public sealed class DeviceSessionManager : IDeviceSessionSnapshotSource, IAsyncDisposable
{
    private readonly ITasIoClientFactory _clients;
    private readonly DeviceSessionManagerOptions _options;
    private readonly ILogger<DeviceSessionManager> _logger;
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public DeviceSessionManager(
        ITasIoClientFactory clients,
        DeviceSessionManagerOptions options,
        ILogger<DeviceSessionManager> logger)
    {
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public DeviceSessionSnapshot? GetSnapshot(string deviceCode) =>
        _sessions.TryGetValue(deviceCode, out var session) ? session.Snapshot : null;

    /// <summary>
    /// A device whose configuration is unchanged keeps its running session and its counters.
    /// </summary>
    public async Task AddOrReplaceAsync(DeviceConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The stored config is compared with == so that an unchanged device is left running; any
        // difference tears the old session down first.
        if (_sessions.TryGetValue(config.DeviceCode, out var current) && current.Snapshot.Config == config)
        {
            return;
        }

        await RemoveAsync(config.DeviceCode);
        var session = new Session(_clients.Create(config), config);
        // The session is stored before its loop starts, so GetSnapshot sees it in Unknown status
        // straight away.
        _sessions[config.DeviceCode] = session;
        session.Loop = Task.Run(() => RunAsync(session, session.Stopping.Token));
    }

    public async Task RemoveAsync(string deviceCode)
    {
        if (!_sessions.TryRemove(deviceCode, out var session))
        {
            return;
        }

        // Order matters: the loop must end before the client is disposed, so no read is still
        // running on it, and the token source goes last because the loop was using its token.
        session.Stopping.Cancel();
        await session.Loop;
        await session.Client.DisposeAsync();
        session.Stopping.Dispose();
    }

    /// <summary>
    /// Reads once through the device's own connection, in turn with its polling, and counts as one
    /// of its polls.
    /// </summary>
    public async Task<DeviceSessionIoTestResult> TestIoAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(deviceCode, out var session))
        {
            throw new InvalidOperationException($"Device {deviceCode} has no live IO session.");
        }

        // PollAsync waits on the session's gate, so this test waits for any poll in progress and
        // then updates the same counters and status that the loop uses.
        var success = await PollAsync(session, cancellationToken);
        return new DeviceSessionIoTestResult(deviceCode, success, DateTimeOffset.Now);
    }

    public async ValueTask DisposeAsync()
    {
        // Keys returns a snapshot of the dictionary, so removing entries while iterating over it
        // is allowed.
        foreach (var deviceCode in _sessions.Keys)
        {
            await RemoveAsync(deviceCode);
        }
    }

    private async Task RunAsync(Session session, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await PollAsync(session, cancellationToken);
                // Unknown status, or a device that has failed but not yet reached the failure
                // threshold, keeps the normal interval; only an Offline device backs off to the
                // reconnect interval.
                var offline = session.Snapshot.CommunicationStatus == CommunicationStatus.Offline;
                await Task.Delay(offline ? _options.ReconnectInterval : _options.PollingInterval, cancellationToken);
            }
        }
        // Whatever a stopped read throws ends the loop quietly, so removal never fails.
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task<bool> PollAsync(Session session, CancellationToken cancellationToken)
    {
        // The wait sits before the try, so a cancelled wait never reaches the finally and never
        // releases a gate it did not take.
        await session.Gate.WaitAsync(cancellationToken);
        try
        {
            if (!session.Connected)
            {
                await session.Client.ConnectAsync(cancellationToken);
                session.Connected = true;
            }

            var sample = await session.Client.ReadVoltagesAsync(cancellationToken);
            Record(session, sample, null);
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The next poll connects afresh, so a half-open connection is never read again.
            session.Connected = false;
            await session.Client.DisconnectAsync();
            Record(session, null, exception.Message);
            return false;
        }
        finally
        {
            session.Gate.Release();
        }
    }

    /// <summary>
    /// Status changes only when a run of results reaches its threshold. With OnlineSuccessCount 3,
    /// a device starting Unknown stays Unknown after two good reads and turns Online on the third,
    /// and a failure in between resets the success count to 0. A single success does not clear
    /// Offline either.
    /// </summary>
    private void Record(Session session, TasIoVoltageSample? sample, string? error)
    {
        var previous = session.Snapshot;
        var now = DateTimeOffset.Now;
        DeviceSessionSnapshot next;
        if (sample is not null)
        {
            // Counters stop at their threshold so a long run cannot overflow them.
            var successes = Math.Min(previous.ConsecutiveSuccesses + 1, _options.OnlineSuccessCount);
            next = previous with
            {
                CommunicationStatus = successes >= _options.OnlineSuccessCount
                    ? CommunicationStatus.Online
                    : previous.CommunicationStatus,
                LastSample = sample,
                ConsecutiveFailures = 0,
                ConsecutiveSuccesses = successes,
                LastSuccessfulAt = now
            };
        }
        else
        {
            var failures = Math.Min(previous.ConsecutiveFailures + 1, _options.OfflineFailureCount);
            next = previous with
            {
                CommunicationStatus = failures >= _options.OfflineFailureCount
                    ? CommunicationStatus.Offline
                    : previous.CommunicationStatus,
                ConsecutiveFailures = failures,
                ConsecutiveSuccesses = 0,
                LastFailureAt = now,
                LastError = error
            };
        }

        // Snapshot is a volatile field that is replaced whole, so GetSnapshot callers on other
        // threads see either the old snapshot or the new one, never a mix.
        session.Snapshot = next;
        // Only transitions are logged, so a device that stays offline does not log on every poll.
        if (next.CommunicationStatus != previous.CommunicationStatus)
        {
            _logger.LogInformation(
                "TAS-IO {DeviceCode} is {Status}. {Error}",
                next.Config.DeviceCode,
                next.CommunicationStatus,
                error);
        }
    }

    private sealed class Session(ITasIoClient client, DeviceConfig config)
    {
        public ITasIoClient Client { get; } = client;

        public SemaphoreSlim Gate { get; } = new(1, 1);

        public CancellationTokenSource Stopping { get; } = new();

        public Task Loop { get; set; } = Task.CompletedTask;

        public bool Connected { get; set; }

        public volatile DeviceSessionSnapshot Snapshot =
            new(config, CommunicationStatus.Unknown, null, 0, 0, null, null, null);
    }
}
