using Monitor.Application.Users;
using Monitor.Infrastructure.Database;

namespace Monitor.Service.Runtime;

/// <summary>
/// In integration mode the configured account must exist and sign in before the pipes open, so an
/// automated client can sign in at once; outside it this does nothing.
/// </summary>
public sealed class RuntimeIntegrationIdentity
{
    private readonly RuntimeAccessOptions _options;
    private readonly DatabaseInitializer _database;
    private readonly UserManagementService _users;

    public RuntimeIntegrationIdentity(
        RuntimeAccessOptions options,
        DatabaseInitializer database,
        UserManagementService users)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _users = users ?? throw new ArgumentNullException(nameof(users));
    }

    public async Task EnsureAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        if (!_options.IntegrationMode)
        {
            return;
        }

        var username = _options.IntegrationUsername;
        var password = _options.IntegrationPassword;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException(
                "Integration mode needs Runtime:IntegrationUsername and Runtime:IntegrationPassword.");
        }

        // This runs before the device configuration start-up creates the schema.
        await _database.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var users = await _users.ListAsync(cancellationToken).ConfigureAwait(false);
        if (!users.Any(user => string.Equals(user.Username, username.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // An empty database gets the account as its first administrator, so the integration
            // client can manage devices and users; otherwise it is an operator.
            if (users.Count == 0)
            {
                await _users.CreateFirstAdministratorAsync(username, password, now, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _users.CreateOperatorAsync(username, password, now, cancellationToken).ConfigureAwait(false);
            }
        }

        var signIn = await _users.AuthenticateAsync(username, password, cancellationToken).ConfigureAwait(false);
        if (!signIn.IsAuthenticated)
        {
            throw new InvalidOperationException(
                $"The integration account '{username}' cannot sign in with the configured password.");
        }
    }
}
