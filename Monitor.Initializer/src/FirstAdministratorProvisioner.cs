/*
 * Creates the first administrator in the local database, making sure the database is initialized
 * first and, when a preferences repository is supplied, storing the chosen console startup mode
 * before the user is created. CreateDefault wires the same chain against the shared data path.
 * Each run takes the current UTC time separately for the preference and for the user record.
 */
using System.IO;
using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Security;

namespace Monitor.Initializer;

public sealed class FirstAdministratorProvisioner
{
    private readonly DatabaseInitializer _databaseInitializer;
    private readonly UserManagementService _userManagementService;
    /// <summary>
    /// Optional: with null, the startupMode argument of ProvisionAsync is accepted but not stored
    /// anywhere.
    /// </summary>
    private readonly IConsolePreferencesRepository? _preferences;

    public FirstAdministratorProvisioner(
        DatabaseInitializer databaseInitializer,
        UserManagementService userManagementService,
        IConsolePreferencesRepository? preferences = null)
    {
        _databaseInitializer = databaseInitializer
            ?? throw new ArgumentNullException(nameof(databaseInitializer));
        _userManagementService = userManagementService
            ?? throw new ArgumentNullException(nameof(userManagementService));
        _preferences = preferences;
    }

    public static FirstAdministratorProvisioner CreateDefault()
    {
        // Resolves to the common application data folder, e.g. C:\ProgramData\RCS\Data\rcs.db on a
        // default Windows install.
        var databasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RCS",
            "Data",
            "rcs.db");
        var databaseInitializer = new DatabaseInitializer(databasePath);
        var userRepository = new UserRepository(databaseInitializer);
        var userManagementService = new UserManagementService(
            userRepository,
            new Pbkdf2PasswordHasher());
        return new FirstAdministratorProvisioner(
            databaseInitializer,
            userManagementService,
            new ConsolePreferencesRepository(databaseInitializer));
    }

    public async Task<UserRecord> ProvisionAsync(
        string username,
        string password,
        ConsoleStartupMode startupMode = ConsoleStartupMode.Focus,
        CancellationToken cancellationToken = default)
    {
        // Runs before any write so the preference and user tables can be used by the steps below.
        await _databaseInitializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        if (_preferences is not null)
        {
            // The mode is stored before the administrator is created, so it stays stored even if
            // CreateFirstAdministratorAsync then throws.
            await _preferences.SetStartupModeAsync(
                startupMode,
                DateTimeOffset.UtcNow,
                cancellationToken).ConfigureAwait(false);
        }

        // The returned record is the created administrator; validation of username and password
        // happens inside the user management service.
        return await _userManagementService
            .CreateFirstAdministratorAsync(
                username,
                password,
                DateTimeOffset.UtcNow,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
