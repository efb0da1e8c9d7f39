namespace Monitor.Application.Users;

/// <summary>
/// Stores persisted account metadata together with its stored password hash.
/// </summary>
/// <param name="User">Stores the account metadata.</param>
/// <param name="PasswordHash">Stores the persisted password hash.</param>
public sealed record UserCredential(UserRecord User, string PasswordHash);
