/*
 * Roles a user account can hold: administrator or operator.
 */
namespace Monitor.Application.Users;

public enum UserRole
{
    Administrator,
    Operator
}
