using System.Globalization;
using System.IO;
using System.Text.Json;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Licensing;
using Monitor.Application.Runtime;
using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Console.ViewModels;
using Monitor.Core.Alarms;
using Monitor.Service.Rpc;

namespace Monitor.Console;

/// <summary>
/// Every console client over the service's command pipe: one RuntimeRpcCommands command per call,
/// the reply mapped to the console's types. A refused command throws InvalidOperationException
/// with the service's message; a refused session throws UnauthorizedAccessException instead.
/// </summary>
public sealed class RuntimeConsoleClient :
    IConsoleAuthenticationService,
    IRuntimeSnapshotClient,
    IAlarmCenterService,
    IDeviceManagementClient,
    IHistoryClient,
    IUserManagementClient,
    ILicenseClient,
    IConsolePreferencesClient
{
    private const int SchemaVersion = 1;
    private static readonly JsonSerializerOptions WireJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly NamedPipeRuntimeCommandClient _transport;

    /// <summary>
    /// From the last sign-in; null before it and after a failed one.
    /// </summary>
    private string? _sessionToken;

    public RuntimeConsoleClient(NamedPipeRuntimeCommandClient transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
    }

    public async ValueTask<ConsoleAuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        var result = await SendAsync<RuntimeAuthenticationResult>(
            RuntimeRpcCommands.Authenticate,
            new RuntimeAuthenticationRequest(username, password),
            cancellationToken).ConfigureAwait(false);
        // A failed attempt also drops the previous session, so the console is signed out.
        _sessionToken = result.IsAuthenticated ? result.SessionToken : null;
        if (!result.IsAuthenticated || result.User is not { } user)
        {
            return ConsoleAuthenticationResult.Failed();
        }

        var role = user.Role == UserRole.Administrator ? ShellUserRole.Admin : ShellUserRole.Operator;
        // The user's id is the subject the service records as alarm handler and event operator.
        return ConsoleAuthenticationResult.Succeeded(
            user.Username,
            role,
            user.Id.ToString(CultureInfo.InvariantCulture));
    }

    public async ValueTask<IReadOnlyList<DashboardDevice>> GetDashboardDevicesAsync(CancellationToken cancellationToken)
    {
        var snapshot = await SendAsync<RuntimeSnapshot>(RuntimeRpcCommands.GetSnapshot, null, cancellationToken)
            .ConfigureAwait(false);
        return snapshot.Devices.Select(ToDashboardDevice).ToArray();
    }

    public async ValueTask<RemoteDeviceSnapshot?> GetRemoteDeviceAsync(
        string deviceNumber,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceNumber);
        var snapshot = await SendAsync<RuntimeSnapshot>(RuntimeRpcCommands.GetSnapshot, null, cancellationToken)
            .ConfigureAwait(false);
        var device = snapshot.Devices.FirstOrDefault(item =>
            string.Equals(item.DeviceCode, deviceNumber, StringComparison.OrdinalIgnoreCase));
        return device is null ? null : ToRemoteDevice(device);
    }

    public async ValueTask<IReadOnlyList<AlarmCenterItem>> GetActiveAlarmsAsync(CancellationToken cancellationToken)
    {
        var alarms = await SendAsync<IReadOnlyList<RuntimeAlarmSnapshot>>(
            RuntimeRpcCommands.GetActiveAlarms,
            null,
            cancellationToken).ConfigureAwait(false);
        return alarms.Select(ToAlarmItem).ToArray();
    }

    /// <summary>
    /// The service records the signed-in user as handler, so operatorId is not sent.
    /// </summary>
    public async ValueTask<AlarmCenterItem> StartHandlingAsync(
        Guid alarmId,
        string operatorId,
        DateTimeOffset handledAt,
        CancellationToken cancellationToken)
    {
        await SendAsync<AlarmRecord>(
            RuntimeRpcCommands.StartHandlingAlarm,
            new RuntimeStartHandlingRequest(alarmId, handledAt),
            cancellationToken).ConfigureAwait(false);
        // The reply carries no location, so the alarm is read back as the alarm centre lists it.
        var active = await GetActiveAlarmsAsync(cancellationToken).ConfigureAwait(false);
        return active.FirstOrDefault(item => item.AlarmId == alarmId)
            ?? throw new InvalidOperationException($"Alarm {alarmId} has already recovered.");
    }

    public ValueTask<IReadOnlyList<DeviceRecord>> ListAsync(CancellationToken cancellationToken) =>
        SendAsync<IReadOnlyList<DeviceRecord>>(RuntimeRpcCommands.ListDevices, null, cancellationToken);

    public ValueTask<DeviceRecord> CreateAsync(DeviceDefinition definition, CancellationToken cancellationToken) =>
        SendAsync<DeviceRecord>(
            RuntimeRpcCommands.CreateDevice,
            new RuntimeCreateDeviceRequest(definition, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<DeviceRecord> UpdateAsync(long id, DeviceDefinition definition, CancellationToken cancellationToken) =>
        SendAsync<DeviceRecord>(
            RuntimeRpcCommands.UpdateDevice,
            new RuntimeUpdateDeviceRequest(id, definition, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<DeviceRecord> SetEnabledAsync(long id, bool enabled, CancellationToken cancellationToken) =>
        SendAsync<DeviceRecord>(
            RuntimeRpcCommands.SetDeviceEnabled,
            new RuntimeSetDeviceEnabledRequest(id, enabled, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<DeviceDeleteResult> DeleteAsync(long id, CancellationToken cancellationToken) =>
        SendAsync<DeviceDeleteResult>(
            RuntimeRpcCommands.DeleteDevice,
            new RuntimeDeviceIdRequest(id, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<DeviceIoTestResult> TestIoAsync(long id, CancellationToken cancellationToken) =>
        SendAsync<DeviceIoTestResult>(
            RuntimeRpcCommands.TestDeviceIo,
            new RuntimeDeviceIdRequest(id, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<DeviceImportReport> ImportCsvAsync(string fileName, byte[] content, CancellationToken cancellationToken) =>
        SendAsync<DeviceImportReport>(
            RuntimeRpcCommands.ImportDevicesCsv,
            new RuntimeImportCsvRequest(fileName, content, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<IReadOnlyList<HistoryRecord>> QueryAsync(HistoryQuery query, CancellationToken cancellationToken) =>
        SendAsync<IReadOnlyList<HistoryRecord>>(RuntimeRpcCommands.QueryHistory, query, cancellationToken);

    public ValueTask<byte[]> ExportCsvAsync(HistoryQuery query, CancellationToken cancellationToken) =>
        SendAsync<byte[]>(RuntimeRpcCommands.ExportHistoryCsv, query, cancellationToken);

    public ValueTask<HistoryClearResult> ClearAsync(HistoryClearRequest request, CancellationToken cancellationToken) =>
        SendAsync<HistoryClearResult>(RuntimeRpcCommands.ClearHistory, request, cancellationToken);

    public ValueTask<IReadOnlyList<UserRecord>> ListUsersAsync(CancellationToken cancellationToken) =>
        SendAsync<IReadOnlyList<UserRecord>>(RuntimeRpcCommands.ListUsers, null, cancellationToken);

    public ValueTask<UserRecord> CreateOperatorAsync(string username, string password, CancellationToken cancellationToken) =>
        SendAsync<UserRecord>(
            RuntimeRpcCommands.CreateOperator,
            new RuntimeCreateOperatorRequest(username, password, DateTimeOffset.Now),
            cancellationToken);

    public ValueTask<UserRecord> SetOperatorEnabledAsync(long id, bool enabled, CancellationToken cancellationToken) =>
        SendAsync<UserRecord>(
            RuntimeRpcCommands.SetOperatorEnabled,
            new RuntimeSetUserEnabledRequest(id, enabled),
            cancellationToken);

    public ValueTask<UserRecord> ResetOperatorPasswordAsync(long id, string password, CancellationToken cancellationToken) =>
        SendAsync<UserRecord>(
            RuntimeRpcCommands.ResetOperatorPassword,
            new RuntimeResetUserPasswordRequest(id, password),
            cancellationToken);

    public async ValueTask<ConsoleLicenseStatus> GetLicenseStatusAsync(CancellationToken cancellationToken) =>
        ToLicenseStatus(await SendAsync<RuntimeLicenseStatus>(RuntimeRpcCommands.GetLicenseStatus, null, cancellationToken)
            .ConfigureAwait(false));

    public async ValueTask<ConsoleLicenseStatus> ImportLicenseAsync(byte[] content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        var result = await SendAsync<RuntimeLicenseImportResult>(
            RuntimeRpcCommands.ImportLicense,
            new RuntimeImportLicenseRequest(content),
            cancellationToken).ConfigureAwait(false);
        return ToLicenseStatus(result.Status);
    }

    public ValueTask<ConsolePreferences> GetConsolePreferencesAsync(CancellationToken cancellationToken) =>
        SendAsync<ConsolePreferences>(RuntimeRpcCommands.GetConsolePreferences, null, cancellationToken);

    private async ValueTask<T> SendAsync<T>(string command, object? payload, CancellationToken cancellationToken)
    {
        // The service accepts these only from an anonymous caller, so they go without the token
        // even after sign-in.
        var anonymous = command is RuntimeRpcCommands.GetLicenseStatus
            or RuntimeRpcCommands.ImportLicense
            or RuntimeRpcCommands.GetConsolePreferences
            or RuntimeRpcCommands.Authenticate;
        var request = new RpcCommandRequest(
            SchemaVersion,
            Guid.NewGuid(),
            command,
            anonymous ? null : _sessionToken,
            JsonSerializer.SerializeToElement(payload, WireJsonOptions));
        var response = await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            // The service no longer knows the session (it restarted, or the user was disabled): the
            // token is dropped, and the distinct exception lets the window return to sign-in.
            if (response.ErrorCode == "invalid_session")
            {
                _sessionToken = null;
                throw new UnauthorizedAccessException(FailureMessage(response));
            }

            throw new InvalidOperationException(FailureMessage(response));
        }

        return response.Payload is { } reply && reply.Deserialize<T>(WireJsonOptions) is { } value
            ? value
            : throw new InvalidDataException($"The service sent no result for '{command}'.");
    }

    /// <summary>
    /// The service sends its message as the payload; a refusal without one shows the error code.
    /// </summary>
    private static string FailureMessage(RpcCommandResponse response) =>
        response.Payload is { ValueKind: JsonValueKind.String } message
            ? message.GetString()!
            : response.ErrorCode ?? "The service refused the command.";

    private static DashboardDevice ToDashboardDevice(RuntimeDeviceSnapshot device) => new(
        device.DeviceCode,
        device.Site,
        device.Workshop,
        device.Line,
        device.ProductionState,
        device.IoStatus,
        device.KvmStatus,
        device.RedSignal,
        device.YellowSignal,
        device.GreenSignal,
        device.LastSampleAt,
        device.IoEndpoint,
        device.KvmEndpoint,
        device.CurrentAlarm is { } alarm ? AlarmLabel(ToAlarmItem(alarm)) : null,
        device.RecentEvent);

    private static string AlarmLabel(AlarmCenterItem alarm) => $"{alarm.StatusLabel} {alarm.OccurredAtLabel}";

    private static RemoteDeviceSnapshot ToRemoteDevice(RuntimeDeviceSnapshot device) => new(
        device.DeviceCode,
        ToDashboardDevice(device).LocationLabel,
        device.ProductionState,
        device.CurrentAlarm?.OccurredAt,
        device.RedSignal,
        device.YellowSignal,
        device.GreenSignal,
        device.IoStatus,
        device.KvmStatus,
        KvmUri(device.KvmEndpoint),
        device.LastKvmOnlineAt);

    /// <summary>
    /// An endpoint that is a bare address opens as the KVM's web page over http.
    /// </summary>
    private static Uri KvmUri(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri : new Uri($"http://{endpoint}/");

    /// <summary>
    /// Only an alarm no one has taken over calls for the sound; starting to handle it acknowledges
    /// the sound on the service as well.
    /// </summary>
    private static AlarmCenterItem ToAlarmItem(RuntimeAlarmSnapshot alarm) => new(
        alarm.AlarmId,
        alarm.DeviceCode,
        alarm.Location,
        alarm.Status,
        alarm.OccurredAt,
        alarm.HandledAt,
        alarm.HandledBy,
        SoundRequired: alarm.Status == AlarmStatus.New,
        alarm.SoundAcknowledged);

    private static ConsoleLicenseStatus ToLicenseStatus(RuntimeLicenseStatus status) => new(
        status.IsValid ? ConsoleLicenseState.Valid : ConsoleLicenseState.Invalid,
        status.Message);
}
