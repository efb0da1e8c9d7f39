/*
 * Alarm lifecycle states; New and Processing are active, the other two mark recovery.
 */
namespace Monitor.Core.Alarms;

public enum AlarmStatus
{
    New,
    Processing,
    Recovered,
    AutoRecovered
}
