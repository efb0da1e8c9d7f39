/*
 * Validates and normalizes account input, hashes passwords, and hands storage of local
 * administrator and operator accounts to a repository. The two create methods trim the username,
 * check its length and characters, and reject a password equal to the username ignoring case. Only
 * the hash reaches the repository. The enable and reset methods load the user by id first and
 * refuse any non-operator role. Authentication with non-empty input runs exactly one hash
 * verification and succeeds only for an enabled user whose password matches.
 */
namespace Monitor.Application.Users;

/// <summary>Coordinates persistent local user lifecycle operations and login credential checks.</summary>
public sealed class UserManagementService : IUserAuthenticationService
{
    private const int MinimumUsernameLength = 3;
    private const int MaximumUsernameLength = 64;
    private const int MinimumPasswordLength = 12;
    private const int MaximumPasswordLength = 128;
    private readonly IUserRepository _repository;
    private readonly IPasswordHasher _passwordHasher;
    /// <summary>
    /// Hash of a random value, made once per instance; it is verified against when a username is
    /// unknown, so that failure path still does the hashing work a known user would.
    /// </summary>
    private readonly string _dummyPasswordHash;

    /// <summary>Initializes user management with persistence and password-hashing collaborators.</summary>
    public UserManagementService(IUserRepository repository, IPasswordHasher passwordHasher)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _passwordHasher = passwordHasher ?? throw new ArgumentNullException(nameof(passwordHasher));
        // Must come after the null check above, since it calls the hasher.
        _dummyPasswordHash = _passwordHasher.Hash(Guid.NewGuid().ToString("N"));
    }

    /// <summary>Lists metadata for administrative and operator accounts.</summary>
    public Task<IReadOnlyList<UserRecord>> ListAsync(CancellationToken cancellationToken = default) =>
        _repository.ListAsync(cancellationToken);

    /// <summary>Creates the initial administrator only while the user store is empty.</summary>
    public async Task<UserRecord> CreateFirstAdministratorAsync(string username, string password, DateTimeOffset createdAt, CancellationToken cancellationToken = default)
    {
        var normalizedUsername = ValidateUsername(username);
        ValidatePassword(normalizedUsername, password);
        var passwordHash = _passwordHasher.Hash(password);

        // The repository yields null when the store already holds users, which becomes an
        // InvalidOperationException; the password has already been hashed by then.
        return await _repository.TryCreateFirstAdministratorAsync(normalizedUsername, passwordHash, createdAt, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The first administrator can only be created in an empty user database.");
    }

    /// <summary>Creates an operator account using a validated username and password.</summary>
    public async Task<UserRecord> CreateOperatorAsync(string username, string password, DateTimeOffset createdAt, CancellationToken cancellationToken = default)
    {
        var normalizedUsername = ValidateUsername(username);
        ValidatePassword(normalizedUsername, password);
        return await _repository.CreateOperatorAsync(normalizedUsername, _passwordHasher.Hash(password), createdAt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Changes whether an operator can sign in while preserving the administrator.</summary>
    public async Task<UserRecord> SetOperatorEnabledAsync(long id, bool enabled, CancellationToken cancellationToken = default)
    {
        var user = await GetOperatorAsync(id, cancellationToken).ConfigureAwait(false);
        // If the operator is already in the requested state, the loaded record is returned and no
        // write is made; for example, disabling an already-disabled operator skips
        // SetEnabledAsync.
        return user.Enabled == enabled
            ? user
            : await _repository.SetEnabledAsync(id, enabled, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Resets an operator's password after validating the replacement password.</summary>
    public async Task<UserRecord> ResetOperatorPasswordAsync(long id, string password, CancellationToken cancellationToken = default)
    {
        var user = await GetOperatorAsync(id, cancellationToken).ConfigureAwait(false);
        // Checks against the stored username, so the password-equals-username rule uses the name
        // as saved.
        ValidatePassword(user.Username, password);
        return await _repository.UpdatePasswordHashAsync(id, _passwordHasher.Hash(password), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Authenticates a username/password using the stored hash and constant-style failure.</summary>
    public async Task<UserAuthenticationResult> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // Trimmed only, with no length or character checks, so " admin " is looked up as "admin";
        // a null username becomes null and fails the check below.
        var normalizedUsername = username?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedUsername) || string.IsNullOrEmpty(password))
        {
            return UserAuthenticationResult.Failed();
        }

        var credential = await _repository.FindByUsernameAsync(normalizedUsername, cancellationToken).ConfigureAwait(false);
        // Runs before the enabled check, and whether or not the user exists.
        var passwordMatches = _passwordHasher.Verify(password, credential?.PasswordHash ?? _dummyPasswordHash);
        // A disabled account with the correct password gets the same Failed result as a wrong
        // password.
        return credential?.User is { Enabled: true } && passwordMatches
            ? UserAuthenticationResult.Succeeded(credential.User)
            : UserAuthenticationResult.Failed();
    }

    private async Task<UserRecord> GetOperatorAsync(long id, CancellationToken cancellationToken)
    {
        // Ids of zero or below throw before any repository call.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(id);
        var user = await _repository.FindByIdAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"User {id} does not exist.");
        // Blocks these operations on the administrator, so it cannot be disabled or have its
        // password reset here.
        if (user.Role != UserRole.Operator)
        {
            throw new InvalidOperationException("This operation is restricted to operator accounts.");
        }

        return user;
    }

    private static string ValidateUsername(string username)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        var trimmed = username.Trim();
        // Applied after trimming. "ab" fails on length, and "john doe" fails on its inner space; a
        // trimmed name of 3 to 64 characters with no whitespace or control characters passes.
        if (trimmed.Length is < MinimumUsernameLength or > MaximumUsernameLength
            || trimmed.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException($"Username must contain {MinimumUsernameLength} to {MaximumUsernameLength} non-whitespace characters.", nameof(username));
        }

        return trimmed;
    }

    private static void ValidatePassword(string username, string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        if (password.Length is < MinimumPasswordLength or > MaximumPasswordLength)
        {
            throw new ArgumentException($"Password must contain {MinimumPasswordLength} to {MaximumPasswordLength} characters.", nameof(password));
        }

        // Ignores case, so username "OperatorUser" with password "operatoruser" (12 characters,
        // within length) is rejected.
        if (string.Equals(username, password, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Password must not equal the username.", nameof(password));
        }
    }
}
