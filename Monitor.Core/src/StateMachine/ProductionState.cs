/*
 * Production states; AlarmEngine reacts only to Fault transitions, and KvmHealthPolicy exempts
 * PowerOff.
 */
namespace Monitor.Core.StateMachine;

public enum ProductionState
{
    Unknown,
    Producing,
    Standby,
    Fault,
    PowerOff,
    SignalInvalid
}
