/*
 * Grants system management only to the Admin role and refuses every other role.
 */
namespace Monitor.Console;

public static class ShellAccessPolicy
{
    public static bool CanManageSystem(ShellUserRole role)
    {
        return role == ShellUserRole.Admin;
    }
}
