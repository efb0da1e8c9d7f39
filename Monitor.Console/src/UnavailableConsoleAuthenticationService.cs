/*
 * Authentication service that rejects every login by returning a failed result, whatever username
 * and password are given.
 */
namespace Monitor.Console;

internal sealed class UnavailableConsoleAuthenticationService : IConsoleAuthenticationService
{
    public ValueTask<ConsoleAuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(ConsoleAuthenticationResult.Failed());
    }
}
