/*
 * Runs the service's command and event pipes end to end against a temporary database that already
 * holds one administrator. InitializeAsync wires the user, licence, device, history and runtime
 * services into one dispatcher, starts the command server on a unique pipe name and connects a
 * single client. SendAsync writes a request as a 4-byte little-endian length followed by JSON,
 * then reads the reply from the same stream, so calls on the shared client must run one after
 * another. CallAsync adds the success check and payload decoding, and SignInAsync turns a
 * successful Authenticate into a session token. DisposeAsync stops the server before it releases
 * what the server uses.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Licensing;
using Monitor.Application.Runtime;
using Monitor.Application.Users;
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Imports;
using Monitor.Infrastructure.Kvm;
using Monitor.Infrastructure.Licensing;
using Monitor.Infrastructure.Modbus;
using Monitor.Infrastructure.Security;
using Monitor.Service.Devices;
using Monitor.Service.Kvm;
using Monitor.Service.Licensing;
using Monitor.Service.Rpc;
using Monitor.Service.Runtime;
using Monitor.Service.Sessions;
using Monitor.Tests.Licensing;

namespace Monitor.Tests.Service;

/// <summary>
/// The service's pipes over a real pipe to the dispatcher and the real services on SQLite, joined
/// as Program.cs joins them. No licence exists, so no device is polled.
/// </summary>
public sealed class RpcPipeTests : IAsyncLifetime
{
    /// <summary>
    /// The first administrator is created with this password in InitializeAsync, and each test
    /// signs in with it.
    /// </summary>
    private const string AdminPassword = "Admin-Password-1";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Every frame written or read
    /// here goes through these options.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A fixed instant is passed to every create and update request, so stored timestamps don't
    /// depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 1, 2, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Cancels itself after 30 seconds, so a pipe read or connect that never completes fails the
    /// test instead of hanging it. DisposeAsync also cancels it to stop the server.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));
    /// <summary>
    /// Each test instance gets its own pipe name, so servers from different tests never accept each
    /// other's clients.
    /// </summary>
    private readonly string _pipeName = "rcs-test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// InitializeAsync adds the licence service here, and DisposeAsync disposes it once the server
    /// loop has ended.
    /// </summary>
    private readonly List<IDisposable> _owned = new();
    private TempDatabase _database = null!;
    private UserManagementService _users = null!;
    private MonitoringRuntime _runtime = null!;
    private RpcEventHub _hub = null!;
    /// <summary>
    /// Holds the command server's loop, which is started but not awaited in InitializeAsync.
    /// DisposeAsync awaits it after cancelling.
    /// </summary>
    private Task _server = Task.CompletedTask;
    private NamedPipeClientStream _client = null!;

    public async Task InitializeAsync()
    {
        _database = await TempDatabase.CreateAsync();
        var db = _database.Database;
        var deviceRepository = new DeviceRepository(db);
        var users = _users = new UserManagementService(new UserRepository(db), new Pbkdf2PasswordHasher());
        // Every test signs in as this account, so it must exist before the first request.
        await users.CreateFirstAdministratorAsync("admin", AdminPassword, Now);
        // The key and licence paths both lie in the temporary directory, where nothing writes a
        // licence file. That is why the first test reads the Missing state.
        var license = new LicenseManagementService(
            new FileEcdsaLicenseValidator(Path.Combine(_database.Directory, "public-key.pem")),
            new FixedMachineId(),
            deviceRepository,
            new SqliteLicenseStateStore(db),
            new LicenseRuntimeOptions(Path.Combine(_database.Directory, "license.lic"), TimeSpan.FromMinutes(5)));
        _owned.Add(license);
        // The licence state is loaded before any service that reads it is built or any request
        // arrives.
        await license.InitializeAsync();
        var sessions = new DeviceSessionManager(
            new TasIoClientFactory(TimeSpan.FromSeconds(1), NullLogger<TasIo233RClient>.Instance),
            new DeviceSessionManagerOptions(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), 3, 2),
            NullLogger<DeviceSessionManager>.Instance);
        var kvm = new KvmHealthChecker(
            new KvmHttpProbe(new HttpClient(), new KvmHttpProbeOptions(TimeSpan.FromSeconds(2), ["NanoKVM"])),
            new KvmHealthCheckerOptions(4, 3, 2));
        // Kept in a field because the runtime publishes into this hub and the event-pipe test both
        // reads from it and publishes to it directly.
        _hub = new RpcEventHub();
        _runtime = new MonitoringRuntime(sessions, kvm, new AlarmEventRepository(db), _hub);
        var coordinator = new DeviceRuntimeCoordinator(sessions, kvm, _runtime, license);
        var devices = new DeviceManagementService(deviceRepository, coordinator);
        var sessionService = new RuntimeSessionService(users);
        var dispatcher = new RuntimeRpcDispatcher(
            sessionService,
            _runtime,
            devices,
            new DeviceCsvImportService(new DeviceCsvReader(), devices, new RuntimeLicenseDeviceCapacityProvider(license)),
            new HistoryService(new HistoryRepository(db)),
            users,
            new LicenseLifecycleCoordinator(license, deviceRepository, coordinator),
            new ConsolePreferencesRepository(db));
        // The server and the dispatcher are handed the same session service instance, so both work
        // with the same set of sessions.
        var server = new NamedPipeCommandServer(
            _pipeName, new TestPipeServerFactory(), sessionService, dispatcher, new RpcServerOptions());
        // The loop keeps running in the background. The client connect below waits for the pipe to
        // appear, which gives the loop time to open its first server stream.
        _server = server.RunAsync(_stop.Token);
        _client = await ConnectAsync(_pipeName);
    }

    public async Task DisposeAsync()
    {
        // Cancel first so the server loop can return. The client, the licence service and the
        // database are released only after that, so nothing still running uses them.
        _stop.Cancel();
        await _server;
        _client.Dispose();
        _owned.ForEach(item => item.Dispose());
        _database.Dispose();
    }

    [Fact]
    public async Task Sign_in_roles_and_sessions_follow_the_users()
    {
        // This command is sent with no token and still succeeds.
        var status = await CallAsync<RuntimeLicenseStatus>("GetLicenseStatus", null);
        Assert.Equal(RuntimeLicenseState.Missing, status.State);

        // A wrong password comes back as a successful reply with IsAuthenticated false, not as an
        // error reply, because CallAsync asserts Success.
        Assert.False((await CallAsync<RuntimeAuthenticationResult>("Authenticate", new RuntimeAuthenticationRequest("admin", "wrong-password-1"))).IsAuthenticated);
        var admin = await SignInAsync("admin", AdminPassword);
        // Signing in a second time as the same user also succeeds, and the reply carries the
        // user's role.
        Assert.Equal(UserRole.Administrator, (await CallAsync<RuntimeAuthenticationResult>("Authenticate", new RuntimeAuthenticationRequest("admin", AdminPassword))).User!.Role);

        // Creating an operator needs the administrator's token.
        var created = await CallAsync<UserRecord>("CreateOperator", new RuntimeCreateOperatorRequest("op1", "Operator-Pass-1", Now), admin);
        Assert.Contains(await CallAsync<UserRecord[]>("ListUsers", null, admin), user => user.Username == "op1");
        var operatorToken = await SignInAsync("op1", "Operator-Pass-1");

        // A signed-in operator reaches operator commands but is refused administrator ones, with
        // the reason for the console to show.
        Assert.Empty(await CallAsync<RuntimeAlarmSnapshot[]>("GetActiveAlarms", null, operatorToken));
        // SendAsync is used instead of CallAsync because a failure is expected here, and its
        // payload is the message string.
        var refused = await SendAsync("ListDevices", null, operatorToken);
        Assert.Equal("unauthorized", refused.ErrorCode);
        Assert.Contains("Administrator", refused.Payload!.Value.GetString());

        // Disabling the operator ends the operator's session at once.
        await CallAsync<UserRecord>("SetOperatorEnabled", new RuntimeSetUserEnabledRequest(created.Id, false), admin);
        // The token is still sent, but its session has ended, so the error is invalid_session
        // rather than unauthorized.
        Assert.Equal("invalid_session", (await SendAsync("GetActiveAlarms", null, operatorToken)).ErrorCode);
        Assert.False((await CallAsync<RuntimeAuthenticationResult>("Authenticate", new RuntimeAuthenticationRequest("op1", "Operator-Pass-1"))).IsAuthenticated);
        // Console preferences can be read with no token at all.
        Assert.True((await SendAsync("GetConsolePreferences", null)).Success);
    }

    [Fact]
    public async Task Devices_and_history_are_managed_through_the_pipe()
    {
        var admin = await SignInAsync("admin", AdminPassword);
        // Creating a device succeeds even though the licence state is Missing.
        var device = await CallAsync<DeviceRecord>("CreateDevice", new RuntimeCreateDeviceRequest(Definition("D1"), Now), admin);
        var updated = await CallAsync<DeviceRecord>(
            "UpdateDevice", new RuntimeUpdateDeviceRequest(device.Id, Definition("D1") with { Line = "L2" }, Now), admin);
        Assert.Equal("L2", updated.Configuration.Line);
        Assert.False((await CallAsync<DeviceRecord>("SetDeviceEnabled", new RuntimeSetDeviceEnabledRequest(device.Id, false, Now), admin)).Enabled);

        // A disabled device is still listed, so the screen can enable it again.
        Assert.Single(await CallAsync<DeviceRecord[]>("ListDevices", null, admin));
        // The addresses differ from the first device but the code D1 is the same, so the request
        // is refused as conflict.
        Assert.Equal("conflict", (await SendAsync("CreateDevice", new RuntimeCreateDeviceRequest(Definition("D1", "127.0.0.4", "127.0.0.5"), Now), admin)).ErrorCode);
        // Changing only IoPort to 1 turns an otherwise valid definition into a validation error.
        Assert.Equal("validation", (await SendAsync("CreateDevice", new RuntimeCreateDeviceRequest(Definition("D2") with { IoPort = 1 }, Now), admin)).ErrorCode);
        Assert.Equal("not_found", (await SendAsync("DeleteDevice", new RuntimeDeviceIdRequest(999, Now), admin)).ErrorCode);
        // The device has no recorded state changes, so it is removed outright rather than kept as
        // deleted.
        var deleted = await CallAsync<DeviceDeleteResult>("DeleteDevice", new RuntimeDeviceIdRequest(device.Id, Now), admin);
        Assert.Equal(DeviceDeleteOutcome.PhysicallyDeleted, deleted.Outcome);
        Assert.Empty(await CallAsync<DeviceRecord[]>("ListDevices", null, admin));

        // Asks for fault history over the last day, with no device or event-type filter.
        var query = new HistoryQuery(HistoryCategory.Fault, Now.AddDays(-1), Now, null, null);
        Assert.Empty(await CallAsync<HistoryRecord[]>("QueryHistory", query, admin));
        // The export still returns bytes when the query matches no rows.
        Assert.NotEmpty(await CallAsync<byte[]>("ExportHistoryCsv", query, admin));
    }

    [Fact]
    public async Task A_repeated_request_id_is_answered_from_the_cache()
    {
        // All three requests below carry this same request id.
        var id = Guid.NewGuid();
        var request = new RuntimeAuthenticationRequest("admin", AdminPassword);
        var first = await SendAsync("Authenticate", request, id: id);
        var again = await SendAsync("Authenticate", request, id: id);

        // A second sign-in would hand out a new token; the cached reply repeats the first.
        Assert.Equal(first.Payload!.Value.GetRawText(), again.Payload!.Value.GetRawText());
        // The same id with a different password is refused as conflict instead of being answered
        // from the cache.
        Assert.Equal("conflict", (await SendAsync("Authenticate", request with { Password = "other-password-1" }, id: id)).ErrorCode);
    }

    [Fact]
    public async Task Integration_mode_makes_its_account_sign_in_before_start()
    {
        // With integration mode switched on, EnsureAsync creates the named account if it doesn't
        // exist yet.
        var identity = new RuntimeIntegrationIdentity(new RuntimeAccessOptions(true, "robot", "Robot-Password-1"), _database.Database, _users);
        await identity.EnsureAsync(Now);
        // A second call with the same settings must not fail once the account exists.
        await identity.EnsureAsync(Now);
        await SignInAsync("robot", "Robot-Password-1");

        // Same account name with a different password: EnsureAsync throws instead of accepting the
        // new password.
        var wrong = new RuntimeIntegrationIdentity(new RuntimeAccessOptions(true, "robot", "Other-Password-1"), _database.Database, _users);
        await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.EnsureAsync(Now));
    }

    [Fact]
    public async Task The_event_pipe_starts_with_a_full_snapshot_then_streams_events()
    {
        // A second server on its own pipe name, sharing the runtime and the hub with the command
        // side.
        var events = new NamedPipeEventServer(
            _pipeName + "-events", new TestPipeServerFactory(), new RuntimeSnapshotProvider(_runtime), _hub, new RpcServerOptions());
        var running = events.RunAsync(_stop.Token);
        using var client = await ConnectAsync(_pipeName + "-events");

        // The first frame a new client receives is the whole current state.
        var snapshot = JsonSerializer.Deserialize<RpcEventEnvelope>(await ReadFrameAsync(client), Web)!;
        Assert.True(snapshot.IsFullSnapshot);
        Assert.NotNull(snapshot.Payload.Deserialize<RuntimeSnapshot>(Web)!.Devices);

        // After the snapshot, each published event arrives with the next sequence number. For
        // example, a snapshot at 5 is followed by this event at 6.
        _hub.Publish("Test", new { Value = 1 });
        var next = JsonSerializer.Deserialize<RpcEventEnvelope>(await ReadFrameAsync(client), Web)!;
        Assert.False(next.IsFullSnapshot);
        Assert.Equal(("Test", snapshot.Sequence + 1), (next.EventType, next.Sequence));
        // Cancelling here lets the event loop return before it is awaited. The later cancel in
        // DisposeAsync has no further effect.
        _stop.Cancel();
        await running;
    }

    /// <summary>
    /// A test can vary the code and both addresses. Every other field is fixed.
    /// </summary>
    private static DeviceDefinition Definition(string code, string ioIp = "127.0.0.2", string kvmIp = "127.0.0.3") => new(
        code, "Site", "WS1", "L1", ioIp, 10123, 1, 10, kvmIp, null, null, null, null, 1, 2, 3, 2000, 1000);

    private async Task<string> SignInAsync(string username, string password)
    {
        var result = await CallAsync<RuntimeAuthenticationResult>("Authenticate", new RuntimeAuthenticationRequest(username, password));
        Assert.True(result.IsAuthenticated);
        return result.SessionToken!;
    }

    /// <summary>
    /// If the reply is not a success, the assertion message shows the command, the error code and
    /// the payload.
    /// </summary>
    private async Task<T> CallAsync<T>(string command, object? payload, string? token = null)
    {
        var response = await SendAsync(command, payload, token);
        Assert.True(response.Success, $"{command}: {response.ErrorCode} {response.Payload}");
        return response.Payload!.Value.Deserialize<T>(Web)!;
    }

    /// <summary>
    /// Written as the console writes requests: Web (camelCase) JSON in one length-prefixed frame.
    /// </summary>
    private async Task<RpcCommandResponse> SendAsync(string command, object? payload, string? token = null, Guid? id = null)
    {
        // The caller's id is reused when one is given, which the cache test depends on. A null
        // payload serializes to a JSON null element.
        var request = new RpcCommandRequest(1, id ?? Guid.NewGuid(), command, token, JsonSerializer.SerializeToElement(payload, Web));
        var body = JsonSerializer.SerializeToUtf8Bytes(request, Web);
        // Length prefix plus body. For example, a 200-byte body makes a 204-byte frame that starts
        // C8 00 00 00.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await _client.WriteAsync(frame, _stop.Token);
        var response = JsonSerializer.Deserialize<RpcCommandResponse>(await ReadFrameAsync(_client), Web)!;
        // The reply echoes the request id. This ties each response to its request on the shared
        // stream.
        Assert.Equal(request.RequestId, response.RequestId);
        return response;
    }

    private async Task<byte[]> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        // ReadExactlyAsync throws if the pipe ends before all four header bytes arrive, and
        // likewise for the body below.
        await stream.ReadExactlyAsync(header, _stop.Token);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stream.ReadExactlyAsync(body, _stop.Token);
        return body;
    }

    private async Task<NamedPipeClientStream> ConnectAsync(string pipeName)
    {
        // "." is the local machine. Asynchronous mode lets the reads and writes honour the
        // cancellation token.
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 5000 ms for the server to create the pipe.
        await client.ConnectAsync(5000, _stop.Token);
        return client;
    }
}
