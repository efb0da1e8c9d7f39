namespace Monitor.Application.Users;

/// <summary>
/// Stores the outcome of a console account authentication attempt.
/// </summary>
/// <param name="IsAuthenticated">Indicates whether authentication succeeded.</param>
/// <param name="User">Stores the authenticated account when available.</param>
public sealed record UserAuthenticationResult(bool IsAuthenticated, UserRecord? User)
{
    /// <summary>
    /// Creates one successful authentication result.
    /// </summary>
    /// <param name="user">Stores the authenticated account.</param>
    /// <returns>The successful authentication result.</returns>
    public static UserAuthenticationResult Succeeded(UserRecord user)
    {
        // Rejecting null here means a result built by this factory with IsAuthenticated set to
        // true always carries an account.
        ArgumentNullException.ThrowIfNull(user);
        return new UserAuthenticationResult(IsAuthenticated: true, user);
    }

    /// <summary>
    /// Creates one failed authentication result.
    /// </summary>
    /// <returns>The failed authentication result.</returns>
    public static UserAuthenticationResult Failed()
    {
        // Failure carries no account, so callers check IsAuthenticated before reading User.
        return new UserAuthenticationResult(IsAuthenticated: false, null);
    }
}
