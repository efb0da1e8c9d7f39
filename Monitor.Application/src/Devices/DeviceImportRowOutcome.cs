/*
 * Per-row result of a device CSV import: succeeded, failed or skipped.
 */
namespace Monitor.Application.Devices;

public enum DeviceImportRowOutcome
{
    Succeeded,
    Failed,
    Skipped
}
