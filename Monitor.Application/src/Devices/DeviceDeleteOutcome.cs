/*
 * Names the two results a device deletion can report: physical or soft.
 */
namespace Monitor.Application.Devices;

public enum DeviceDeleteOutcome
{
    PhysicallyDeleted,
    SoftDeleted
}
