/*
 * Routes each RPC command, by its exact name, to a handler that checks the caller's role, reads
 * the JSON payload into a typed request, calls the matching application service and turns the
 * result into a JsonElement. Role checks always run before the payload is read, so a caller with
 * the wrong role is refused with UnauthorizedAccessException even when the payload is malformed.
 * Device, history, runtime and session services must be supplied at construction. User management,
 * licensing and console preferences are optional and fail with InvalidOperationException only when
 * a command that needs them arrives. The operator enable and password-reset commands also revoke
 * that user's sessions through the session service.
 */
using System.Text.Json;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Runtime;
using Monitor.Application.Users;
using Monitor.Service.Rpc;

namespace Monitor.Service.Runtime;

public sealed class RuntimeRpcDispatcher : IRpcCommandDispatcher
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when payloads are
    /// read. One static instance is shared by every call, so its serializer metadata cache is built
    /// only once.
    /// </summary>
    private static readonly JsonSerializerOptions WireJsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly RuntimeSessionService _sessions;
    private readonly IMonitoringRuntime _runtime;
    private readonly DeviceManagementService _devices;
    private readonly DeviceCsvImportService _deviceImport;
    private readonly HistoryService _history;
    /// <summary>
    /// The last three dependencies may be null. A command that needs one of them then throws
    /// InvalidOperationException from GetUserManagement, GetLicenseLifecycle or the check in
    /// GetConsolePreferencesAsync.
    /// </summary>
    private readonly UserManagementService? _users;
    private readonly Monitor.Service.Licensing.ILicenseLifecycleService? _license;
    private readonly Monitor.Application.Settings.IConsolePreferencesRepository? _preferences;

    public RuntimeRpcDispatcher(
        RuntimeSessionService sessions,
        IMonitoringRuntime runtime,
        DeviceManagementService devices,
        DeviceCsvImportService deviceImport,
        HistoryService history,
        UserManagementService? users = null,
        Monitor.Service.Licensing.ILicenseLifecycleService? license = null,
        Monitor.Application.Settings.IConsolePreferencesRepository? preferences = null)
    {
        // Only the five required services are checked here; the optional ones are stored as given.
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _deviceImport = deviceImport ?? throw new ArgumentNullException(nameof(deviceImport));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _users = users;
        _license = license;
        _preferences = preferences;
    }

    /// <summary>
    /// Every handler result passes through Serialize, so the caller receives a JsonElement whatever
    /// the handler's return type. Exceptions thrown by handlers propagate to the caller unchanged.
    /// </summary>
    public async Task<JsonElement> DispatchAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(principal);

        // Names are matched exactly and case-sensitively. Any name not listed here, including a
        // differently cased one, is refused as not permitted rather than reported as unknown.
        return request.Command switch
        {
            "GetLicenseStatus" => Serialize(GetLicenseStatus(principal)),
            "ImportLicense" => Serialize(await ImportLicenseAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "GetConsolePreferences" => Serialize(await GetConsolePreferencesAsync(principal, cancellationToken).ConfigureAwait(false)),
            "Authenticate" => Serialize(await AuthenticateAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "GetSnapshot" => Serialize(await GetSnapshotAsync(principal, cancellationToken).ConfigureAwait(false)),
            "ListDevices" => Serialize(await ListDevicesAsync(principal, cancellationToken).ConfigureAwait(false)),
            "CreateDevice" => Serialize(await CreateDeviceAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "UpdateDevice" => Serialize(await UpdateDeviceAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "SetDeviceEnabled" => Serialize(await SetDeviceEnabledAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "DeleteDevice" => Serialize(await DeleteDeviceAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "TestDeviceIo" => Serialize(await TestDeviceIoAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "ImportDevicesCsv" => Serialize(await ImportDevicesCsvAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "GetActiveAlarms" => Serialize(await GetActiveAlarmsAsync(principal, cancellationToken).ConfigureAwait(false)),
            "StartHandlingAlarm" => Serialize(await StartHandlingAlarmAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "QueryHistory" => Serialize(await QueryHistoryAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "ExportHistoryCsv" => Serialize(await ExportHistoryCsvAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "ClearHistory" => Serialize(await ClearHistoryAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "ListUsers" => Serialize(await ListUsersAsync(principal, cancellationToken).ConfigureAwait(false)),
            "CreateOperator" => Serialize(await CreateOperatorAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "SetOperatorEnabled" => Serialize(await SetOperatorEnabledAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            "ResetOperatorPassword" => Serialize(await ResetOperatorPasswordAsync(request, principal, cancellationToken).ConfigureAwait(false)),
            _ => throw new UnauthorizedAccessException("The RPC command is not permitted.")
        };
    }

    private Monitor.Application.Licensing.RuntimeLicenseStatus GetLicenseStatus(RpcPrincipal principal)
    {
        // RequireRole tests for equality, so the commands gated on Anonymous (license status,
        // license import, console preferences and authentication) are refused to callers already
        // signed in as Operator or Administrator.
        RequireRole(principal, RpcRole.Anonymous);
        return GetLicenseLifecycle().Current;
    }

    private Task<Monitor.Application.Licensing.RuntimeLicenseImportResult> ImportLicenseAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Anonymous);
        // Only the request's Content is forwarded to the license service.
        var importRequest = Deserialize<RuntimeImportLicenseRequest>(request);
        return GetLicenseLifecycle().ImportAsync(
            importRequest.Content,
            cancellationToken);
    }

    private Task<Monitor.Application.Settings.ConsolePreferences> GetConsolePreferencesAsync(
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Anonymous);
        // The null check runs on each call, so a host without a preferences repository still
        // starts and only this command fails.
        var preferences = _preferences ?? throw new InvalidOperationException(
            "Console preferences are not configured.");
        return preferences.GetAsync(cancellationToken);
    }

    private Task<RuntimeAuthenticationResult> AuthenticateAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Authentication is reachable only by an Anonymous principal. The session service's result
        // is serialized back as it is returned.
        RequireRole(principal, RpcRole.Anonymous);
        return _sessions.AuthenticateAsync(
            Deserialize<RuntimeAuthenticationRequest>(request),
            cancellationToken);
    }

    private async Task<RuntimeSnapshot> GetSnapshotAsync(
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Operators and administrators both pass this check; Anonymous callers are refused.
        RequireOperatorOrAdministrator(principal);
        return await _runtime
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<DeviceRecord>> ListDevicesAsync(
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Disabled devices are listed too, so the device screen can show and re-enable them; only
        // deleted ones are left out.
        RequireRole(principal, RpcRole.Administrator);
        return await _devices
            .ListAsync(includeDeleted: false, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DeviceRecord> CreateDeviceAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var createRequest = Deserialize<RuntimeCreateDeviceRequest>(request);
        // The Now timestamp comes from the caller's payload and is passed through unchanged, as it
        // is in the other device and user mutations.
        return await _devices
            .CreateAsync(createRequest.Definition, createRequest.Now, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DeviceRecord> UpdateDeviceAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var update = Deserialize<RuntimeUpdateDeviceRequest>(request);
        return await _devices
            .UpdateAsync(update.Id, update.Definition, update.Now, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DeviceRecord> SetDeviceEnabledAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var setRequest = Deserialize<RuntimeSetDeviceEnabledRequest>(request);
        return await _devices
            .SetEnabledAsync(
                setRequest.Id,
                setRequest.Enabled,
                setRequest.Now,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DeviceDeleteResult> DeleteDeviceAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        // Delete and the I/O test share RuntimeDeviceIdRequest, but the I/O test does not pass its
        // Now value on.
        var deleteRequest = Deserialize<RuntimeDeviceIdRequest>(request);
        return await _devices
            .DeleteAsync(deleteRequest.Id, deleteRequest.Now, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DeviceIoTestResult> TestDeviceIoAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var testRequest = Deserialize<RuntimeDeviceIdRequest>(request);
        return await _devices
            .TestIoAsync(testRequest.Id, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DeviceImportReport> ImportDevicesCsvAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var importRequest = Deserialize<RuntimeImportCsvRequest>(request);
        // The bytes arrive as base64 in JSON and are wrapped in a read-only stream. await using
        // keeps the stream open until ImportAsync has finished, then disposes it. A null Content
        // makes the MemoryStream constructor throw ArgumentNullException.
        await using var stream = new MemoryStream(importRequest.Content, writable: false);
        return await _deviceImport
            .ImportAsync(importRequest.FileName, stream, importRequest.Now, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<RuntimeAlarmSnapshot>> GetActiveAlarmsAsync(
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireOperatorOrAdministrator(principal);
        // Reads the same full snapshot as GetSnapshot and returns only its ActiveAlarms list.
        var snapshot = await _runtime
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);

        return snapshot.ActiveAlarms;
    }

    private async Task<Monitor.Core.Alarms.AlarmRecord> StartHandlingAlarmAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireOperatorOrAdministrator(principal);
        var handling = Deserialize<RuntimeStartHandlingRequest>(request);
        // The handling user is taken from the authenticated principal's SubjectId, not from the
        // payload, so a caller starts handling only in its own name. The handling time still comes
        // from the payload.
        return await _runtime
            .StartHandlingAsync(
                handling.AlarmId,
                principal.SubjectId,
                handling.HandledAt,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<HistoryRecord>> QueryHistoryAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireOperatorOrAdministrator(principal);
        // HistoryRole maps the principal's role for the history service. What each role may see is
        // decided by that service.
        return await _history
            .QueryAsync(
                Deserialize<HistoryQuery>(request),
                HistoryRole(principal),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<byte[]> ExportHistoryCsvAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Export and clear are administrator-only, so the Administrator access role is passed
        // directly rather than through HistoryRole. Serialize writes the returned byte array as a
        // base64 JSON string.
        RequireRole(principal, RpcRole.Administrator);
        return await _history
            .ExportCsvAsync(
                Deserialize<HistoryQuery>(request),
                HistoryAccessRole.Administrator,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<HistoryClearResult> ClearHistoryAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        return await _history
            .ClearAsync(
                Deserialize<HistoryClearRequest>(request),
                HistoryAccessRole.Administrator,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<UserRecord>> ListUsersAsync(
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        // GetUserManagement throws before any user query is made if no service was supplied.
        return await GetUserManagement()
            .ListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<UserRecord> CreateOperatorAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var createRequest = Deserialize<RuntimeCreateOperatorRequest>(request);
        return await GetUserManagement()
            .CreateOperatorAsync(
                createRequest.Username,
                createRequest.Password,
                createRequest.Now,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<UserRecord> SetOperatorEnabledAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var enabledRequest = Deserialize<RuntimeSetUserEnabledRequest>(request);
        // Sessions are revoked only after the update returns. If SetOperatorEnabledAsync throws,
        // the user's existing sessions are left in place.
        var user = await GetUserManagement()
            .SetOperatorEnabledAsync(
                enabledRequest.Id,
                enabledRequest.Enabled,
                cancellationToken)
            .ConfigureAwait(false);

        // The Id is formatted with the invariant culture to form the key under which the session
        // service revokes sessions.
        _sessions.RevokeUserSessions(user.Id.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        return user;
    }

    private async Task<UserRecord> ResetOperatorPasswordAsync(
        RpcCommandRequest request,
        RpcPrincipal principal,
        CancellationToken cancellationToken)
    {
        RequireRole(principal, RpcRole.Administrator);
        var resetRequest = Deserialize<RuntimeResetUserPasswordRequest>(request);
        var user = await GetUserManagement()
            .ResetOperatorPasswordAsync(
                resetRequest.Id,
                resetRequest.Password,
                cancellationToken)
            .ConfigureAwait(false);

        // Same revocation as in SetOperatorEnabledAsync: sessions are revoked only after the
        // password reset succeeds.
        _sessions.RevokeUserSessions(user.Id.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        return user;
    }

    private UserManagementService GetUserManagement()
    {
        // Fails at call time rather than at construction, so only the user commands are
        // unavailable when no service was supplied.
        return _users ?? throw new InvalidOperationException(
            "User management is not configured.");
    }

    private Monitor.Service.Licensing.ILicenseLifecycleService GetLicenseLifecycle()
    {
        return _license ?? throw new InvalidOperationException(
            "License management is not configured.");
    }

    private static HistoryAccessRole HistoryRole(RpcPrincipal principal)
    {
        // Anonymous has no history access role. Callers reach this method only after
        // RequireOperatorOrAdministrator, so the default arm is a second guard.
        return principal.Role switch
        {
            RpcRole.Operator => HistoryAccessRole.Operator,
            RpcRole.Administrator => HistoryAccessRole.Administrator,
            _ => throw new UnauthorizedAccessException("The RPC principal has no history access.")
        };
    }

    private static T Deserialize<T>(RpcCommandRequest request)
    {
        // A payload that is the JSON literal null yields null here and becomes an
        // InvalidDataException naming the command. Malformed JSON instead throws JsonException
        // from the serializer.
        var value = JsonSerializer.Deserialize<T>(request.Payload, WireJsonOptions);
        if (value is null)
        {
            throw new InvalidDataException(
                $"The payload for '{request.Command}' is required.");
        }

        return value;
    }

    private static JsonElement Serialize<T>(T value)
    {
        // Uses the serializer's default options, not WireJsonOptions, so property names are
        // written as declared in the result types.
        return JsonSerializer.SerializeToElement(value);
    }

    private static void RequireOperatorOrAdministrator(RpcPrincipal principal)
    {
        // Example: Operator and Administrator pass; Anonymous, or any other role value, throws.
        if (principal.Role is not (RpcRole.Operator or RpcRole.Administrator))
        {
            throw new UnauthorizedAccessException(
                "The RPC command requires an authenticated user.");
        }
    }

    private static void RequireRole(
        RpcPrincipal principal,
        RpcRole requiredRole)
    {
        // This is an exact match with no hierarchy. An Administrator principal checked against
        // Anonymous throws, just as an Operator checked against Administrator does.
        if (principal.Role != requiredRole)
        {
            throw new UnauthorizedAccessException(
                $"The RPC command requires the {requiredRole} role.");
        }
    }
}
