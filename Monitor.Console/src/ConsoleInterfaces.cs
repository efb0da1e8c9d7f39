using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

public interface IConsoleAuthenticationService
{
    ValueTask<ConsoleAuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken);
}

public interface IAlarmCenterService
{
    ValueTask<IReadOnlyList<AlarmCenterItem>> GetActiveAlarmsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns the alarm as it stands after the handling started (Processing).
    /// </summary>
    ValueTask<AlarmCenterItem> StartHandlingAsync(
        Guid alarmId,
        string operatorId,
        DateTimeOffset handledAt,
        CancellationToken cancellationToken);
}

public interface IAlarmSoundPlayer
{
    void Play();
}

public interface IDeviceCsvFileDialog
{
    /// <summary>Null when the operator cancels.</summary>
    ValueTask<DeviceCsvFile?> OpenCsvAsync(CancellationToken cancellationToken);

    /// <summary>False when the operator cancels.</summary>
    ValueTask<bool> SaveTemplateAsync(string suggestedFileName, byte[] content, CancellationToken cancellationToken);
}

public interface ILicenseFileDialog
{
    /// <summary>The chosen file's bytes, or null when the operator cancels.</summary>
    byte[]? SelectLicense();
}

/// <summary>
/// The service's live view of the devices; each call reads a fresh snapshot.
/// </summary>
public interface IRuntimeSnapshotClient
{
    ValueTask<IReadOnlyList<DashboardDevice>> GetDashboardDevicesAsync(CancellationToken cancellationToken);

    /// <summary>Null when the device is no longer monitored.</summary>
    ValueTask<RemoteDeviceSnapshot?> GetRemoteDeviceAsync(string deviceNumber, CancellationToken cancellationToken);
}

/// <summary>
/// Administrator only. Disabling an operator or resetting the password ends the operator's sessions.
/// </summary>
public interface IUserManagementClient
{
    ValueTask<IReadOnlyList<UserRecord>> ListUsersAsync(CancellationToken cancellationToken);

    ValueTask<UserRecord> CreateOperatorAsync(string username, string password, CancellationToken cancellationToken);

    ValueTask<UserRecord> SetOperatorEnabledAsync(long id, bool enabled, CancellationToken cancellationToken);

    ValueTask<UserRecord> ResetOperatorPasswordAsync(long id, string password, CancellationToken cancellationToken);
}

/// <summary>
/// Works before sign-in, so an invalid licence can be replaced when no one can sign in.
/// </summary>
public interface ILicenseClient
{
    ValueTask<ConsoleLicenseStatus> GetLicenseStatusAsync(CancellationToken cancellationToken);

    /// <summary>The licence status after the import; a refused file leaves it invalid, with the reason.</summary>
    ValueTask<ConsoleLicenseStatus> ImportLicenseAsync(byte[] content, CancellationToken cancellationToken);
}

/// <summary>
/// Read before sign-in: the startup mode decides how the window first shows.
/// </summary>
public interface IConsolePreferencesClient
{
    ValueTask<ConsolePreferences> GetConsolePreferencesAsync(CancellationToken cancellationToken);
}
