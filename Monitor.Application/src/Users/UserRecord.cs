namespace Monitor.Application.Users;

/// <summary>
/// Stores authenticated account metadata for console presentation.
/// </summary>
/// <param name="Id">Stores the database identifier.</param>
/// <param name="Username">Stores the unique username.</param>
/// <param name="Role">Stores the account role.</param>
/// <param name="Enabled">Indicates whether the account is enabled.</param>
/// <param name="CreatedAt">Stores the creation timestamp.</param>
public sealed record UserRecord(long Id, string Username, UserRole Role, bool Enabled, DateTimeOffset CreatedAt);
