/*
 * Checks a username and password pair and reports the outcome asynchronously.
 */
namespace Monitor.Application.Users;

public interface IUserAuthenticationService
{
    Task<UserAuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default);
}
