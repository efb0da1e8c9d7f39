/*
 * User storage contract: list users, look up by username or id, create the first administrator or
 * an operator, and change enabled state or password hash. Credentials arrive as already-computed
 * hashes.
 */
namespace Monitor.Application.Users;

public interface IUserRepository
{
    Task<IReadOnlyList<UserRecord>> ListAsync(
        CancellationToken cancellationToken = default);

    Task<UserCredential?> FindByUsernameAsync(
        string username,
        CancellationToken cancellationToken = default);

    Task<UserRecord?> FindByIdAsync(
        long id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable result: callers must handle a null instead of a created administrator.
    /// </summary>
    Task<UserRecord?> TryCreateFirstAdministratorAsync(
        string username,
        string passwordHash,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken = default);

    Task<UserRecord> CreateOperatorAsync(
        string username,
        string passwordHash,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken = default);

    Task<UserRecord?> SetEnabledAsync(
        long id,
        bool enabled,
        CancellationToken cancellationToken = default);

    Task<UserRecord?> UpdatePasswordHashAsync(
        long id,
        string passwordHash,
        CancellationToken cancellationToken = default);
}
