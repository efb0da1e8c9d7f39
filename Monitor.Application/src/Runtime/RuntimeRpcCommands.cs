/*
 * Command names sent over the runtime RPC channel, covering licensing, console preferences,
 * authentication, live snapshot and alarms, devices, history and users. Each value is the same
 * text as its constant name, so a new command should keep that pairing.
 */
namespace Monitor.Application.Runtime;

public static class RuntimeRpcCommands
{
    public const string GetLicenseStatus = "GetLicenseStatus";
    public const string ImportLicense = "ImportLicense";
    public const string GetConsolePreferences = "GetConsolePreferences";
    public const string Authenticate = "Authenticate";
    public const string GetSnapshot = "GetSnapshot";
    public const string GetActiveAlarms = "GetActiveAlarms";
    public const string StartHandlingAlarm = "StartHandlingAlarm";
    /// <summary>
    /// Device commands, including an I/O test and bulk CSV import.
    /// </summary>
    public const string ListDevices = "ListDevices";
    public const string CreateDevice = "CreateDevice";
    public const string UpdateDevice = "UpdateDevice";
    public const string SetDeviceEnabled = "SetDeviceEnabled";
    public const string DeleteDevice = "DeleteDevice";
    public const string TestDeviceIo = "TestDeviceIo";
    public const string ImportDevicesCsv = "ImportDevicesCsv";
    public const string QueryHistory = "QueryHistory";
    public const string ExportHistoryCsv = "ExportHistoryCsv";
    public const string ClearHistory = "ClearHistory";
    /// <summary>
    /// Beyond listing, the user commands target operators only.
    /// </summary>
    public const string ListUsers = "ListUsers";
    public const string CreateOperator = "CreateOperator";
    public const string SetOperatorEnabled = "SetOperatorEnabled";
    public const string ResetOperatorPassword = "ResetOperatorPassword";
}
