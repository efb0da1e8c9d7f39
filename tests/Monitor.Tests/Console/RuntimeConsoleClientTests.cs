/*
 * Tests RuntimeConsoleClient by sending its calls over a named pipe to a NamedPipeCommandServer.
 * The server hands them to a RuntimeRpcDispatcher built from a RuntimeRig, a temporary database
 * and a RuntimeSessionService. InitializeAsync builds these in dependency order and DisposeAsync
 * takes them down in reverse. The server task and its cancellation source are fields because the
 * restart test replaces both. The tests cover sign-in, device and dashboard calls, alarm handling,
 * role refusals that surface the service's own message, a session revoked on the service side, and
 * reconnecting after the server restarts.
 */
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Console;
using Monitor.Core.Alarms;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Security;
using Monitor.Service.Licensing;
using Monitor.Service.Rpc;
using Monitor.Service.Runtime;
using Monitor.Tests.Runtime;
using Monitor.Tests.Service;

namespace Monitor.Tests.Console;

/// <summary>
/// The console's client over a real pipe to the service's command server and dispatcher, with the
/// monitoring part joined as the service joins it; monitoring starts behind the licence check.
/// </summary>
public sealed class RuntimeConsoleClientTests : IAsyncLifetime
{
    /// <summary>
    /// InitializeAsync creates the first administrator with this password, and the tests sign in
    /// with it.
    /// </summary>
    private const string AdminPassword = "Admin-Password-1";
    /// <summary>
    /// Read once for the whole class. The administrator's creation time, the handling time and the
    /// one-day history window all use this same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own pipe name and its own
    /// server. The N format leaves out the hyphens.
    /// </summary>
    private readonly string _pipeName = "rcs-console-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The timeout stops the server even if a test hangs. A cancelled source can't be reused, so
    /// the restart test replaces it.
    /// </summary>
    private CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));
    private TempDatabase _database = null!;
    private RuntimeRig _rig = null!;
    private RuntimeSessionService _sessions = null!;
    private RuntimeRpcDispatcher _dispatcher = null!;
    /// <summary>
    /// Starts as a completed task, so the field is never null. InitializeAsync and the restart test
    /// replace it with the running server.
    /// </summary>
    private Task _server = Task.CompletedTask;
    private NamedPipeRuntimeCommandClient _transport = null!;
    private RuntimeConsoleClient _client = null!;

    public async Task InitializeAsync()
    {
        _database = await TempDatabase.CreateAsync();
        _rig = await RuntimeRig.StartAsync(_database);
        // The first user created here is the one whose subject id "1" the tests compare and
        // revoke.
        var users = new UserManagementService(new UserRepository(_database.Database), new Pbkdf2PasswordHasher());
        await users.CreateFirstAdministratorAsync("admin", AdminPassword, Now);
        // The server and the dispatcher share this one instance, so the tests can revoke sessions
        // on it directly.
        _sessions = new RuntimeSessionService(users);
        _dispatcher = new RuntimeRpcDispatcher(
            _sessions,
            _rig.Get<IMonitoringRuntime>(),
            _rig.Get<DeviceManagementService>(),
            _rig.Get<DeviceCsvImportService>(),
            _rig.Get<HistoryService>(),
            users,
            _rig.Get<LicenseLifecycleCoordinator>(),
            new ConsolePreferencesRepository(_database.Database));
        // Kept as a task so that DisposeAsync and the restart test can wait for RunAsync to return
        // after cancelling.
        _server = StartServer();
        _transport = new NamedPipeRuntimeCommandClient(_pipeName, RpcServerOptions.DefaultMaxFrameBytes, TimeSpan.FromSeconds(5));
        _client = new RuntimeConsoleClient(_transport);
    }

    public async Task DisposeAsync()
    {
        // Cancelling first lets the server's RunAsync return. Waiting for it ensures the
        // dispatcher no longer uses the rig or the database before they are disposed.
        _stop.Cancel();
        await _server;
        _transport.Dispose();
        await _rig.DisposeAsync();
        _database.Dispose();
    }

    [Fact]
    public async Task Sign_in_devices_dashboard_and_history_reach_the_service()
    {
        // A wrong password comes back as an unauthenticated result, not as an exception.
        Assert.False((await _client.AuthenticateAsync("admin", "Wrong-Password-1", default)).IsAuthenticated);
        var admin = await _client.AuthenticateAsync("admin", AdminPassword, default);
        Assert.Equal((ShellUserRole.Admin, "admin", "1"), (admin.Role, admin.DisplayName, admin.SubjectId));

        // The anonymous-only commands still work once signed in: they go without the token.
        Assert.Equal(ConsoleLicenseState.Invalid, (await _client.GetLicenseStatusAsync(default)).State);
        // No preference has been saved, so the service reports Focus.
        Assert.Equal(ConsoleStartupMode.Focus, (await _client.GetConsolePreferencesAsync(default)).StartupMode);

        var created = await _client.CreateAsync(RuntimeRig.Device("D1", "127.0.0.93", "127.0.0.94"), default);
        Assert.Equal(created.Id, Assert.Single(await _client.ListAsync(default)).Id);
        // The created device is handed to the monitoring runtime here, which gives the dashboard
        // its tile.
        await _rig.MonitorAsync(created.Configuration);
        var tile = Assert.Single(await _client.GetDashboardDevicesAsync(default));
        Assert.Equal(("D1", "S1 / W1 / L1"), (tile.DeviceNumber, tile.LocationLabel));
        // The lowercase "d1" still finds D1. The KVM URI's host is the device's second address.
        Assert.Equal("127.0.0.94", (await _client.GetRemoteDeviceAsync("d1", default))!.KvmUri.Host);
        // An unknown device number gives null rather than an error.
        Assert.Null(await _client.GetRemoteDeviceAsync("D9", default));

        Assert.Empty(await _client.QueryAsync(new HistoryQuery(HistoryCategory.Fault, Now.AddDays(-1), Now), default));
    }

    [Fact]
    public async Task An_alarm_is_listed_and_taken_over_by_the_signed_in_user()
    {
        // IO endpoint at D1's first address. The wait below relies on its readings raising an
        // alarm.
        await using var io = RuntimeRig.StartIo("127.0.0.91", 5000, 0, 0);
        var admin = await _client.AuthenticateAsync("admin", AdminPassword, default);
        await _rig.MonitorAsync((await _client.CreateAsync(RuntimeRig.Device("D1", "127.0.0.91", "127.0.0.92"), default)).Configuration);
        // Without this wait, the active-alarm list could still be empty.
        await _rig.UntilDeviceAsync("D1", device => device.CurrentAlarm is not null);

        var alarm = Assert.Single(await _client.GetActiveAlarmsAsync(default));
        Assert.True(alarm is { IsNew: true, SoundRequired: true, DeviceNumber: "D1", Location: "S1 / W1 / L1" });
        var handled = await _client.StartHandlingAsync(alarm.AlarmId, admin.SubjectId, Now, default);

        // Taking over the alarm sets it to Processing under the caller's subject id and turns its
        // sound off, while the location stays the same.
        Assert.Equal((AlarmStatus.Processing, admin.SubjectId), (handled.Status, handled.HandledBy));
        Assert.Equal((alarm.Location, false), (handled.Location, handled.SoundRequired));
    }

    [Fact]
    public async Task A_refused_command_throws_the_services_message()
    {
        await _client.AuthenticateAsync("admin", AdminPassword, default);
        // Signing in as op1 replaces the administrator's session on this client.
        await _client.CreateOperatorAsync("op1", "Operator-Pass-1", default);
        Assert.Equal(ShellUserRole.Operator, (await _client.AuthenticateAsync("op1", "Operator-Pass-1", default)).Role);

        // Listing devices needs the Administrator role. The service's refusal reaches the caller
        // as InvalidOperationException carrying the service's text.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.ListAsync(default).AsTask());
        Assert.Equal("The RPC command requires the Administrator role.", refused.Message);

        // A failed sign-in ends the operator's session on this console too.
        await _client.AuthenticateAsync("op1", "Wrong-Password-1", default);
        refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetActiveAlarmsAsync(default).AsTask());
        Assert.Equal("The RPC command requires an authenticated user.", refused.Message);
    }

    [Fact]
    public async Task A_session_the_service_no_longer_knows_is_dropped()
    {
        await _client.AuthenticateAsync("admin", AdminPassword, default);
        // Only the service side forgets the session; the client still holds its token.
        _sessions.RevokeUserSessions("1");

        // This first call is refused as unauthorised, and the client drops its token.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _client.GetActiveAlarmsAsync(default).AsTask());
        // The token is gone, so the next call goes as no one.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetActiveAlarmsAsync(default).AsTask());
        Assert.Equal("The RPC command requires an authenticated user.", refused.Message);
    }

    [Fact]
    public async Task After_the_service_restarts_the_next_call_connects_again()
    {
        await _client.AuthenticateAsync("admin", AdminPassword, default);
        _stop.Cancel();
        await _server;
        // A new source, because the old one is cancelled. The new server listens on the same pipe
        // name.
        _stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _server = StartServer();

        // The call on the broken pipe fails; the next one reaches the new server.
        await Assert.ThrowsAnyAsync<IOException>(() => _client.ListUsersAsync(default).AsTask());
        // The session service outlives the restart, so the token from before it is still accepted.
        Assert.Equal("admin", Assert.Single(await _client.ListUsersAsync(default)).Username);
    }

    /// <summary>
    /// Each server shares _sessions and _dispatcher, so a restart keeps the signed-in sessions.
    /// </summary>
    private Task StartServer() =>
        new NamedPipeCommandServer(_pipeName, new TestPipeServerFactory(), _sessions, _dispatcher, new RpcServerOptions())
            .RunAsync(_stop.Token);
}
