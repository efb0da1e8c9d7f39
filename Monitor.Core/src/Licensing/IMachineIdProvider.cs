/*
 * Supplies an identifier string for the current machine.
 */
namespace Monitor.Core.Licensing;

public interface IMachineIdProvider
{
    string GetMachineId();
}
