/*
 * Turns a password into a stored hash and checks a password against one.
 */
namespace Monitor.Application.Users;

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string passwordHash);
}
