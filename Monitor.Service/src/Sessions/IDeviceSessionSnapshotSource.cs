namespace Monitor.Service.Sessions;

/// <summary>
/// The latest IO state of each live device session; null when the device has no session.
/// </summary>
public interface IDeviceSessionSnapshotSource
{
    DeviceSessionSnapshot? GetSnapshot(string deviceCode);
}
