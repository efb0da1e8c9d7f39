namespace Monitor.Initializer;

/// <summary>
/// One method per wizard step. Each step reports expected failures as a result instead of throwing.
/// </summary>
public interface IInitializationOperations
{
    Task<InitializationOperationResult> InspectEnvironmentAsync(CancellationToken cancellationToken);

    Task<InitializationOperationResult> PrepareDirectoriesAsync(CancellationToken cancellationToken);

    Task<InitializationOperationResult> CreateAdministratorAsync(
        AdministratorInitializationRequest request,
        CancellationToken cancellationToken);

    Task<InitializationOperationResult> GetMachineIdentityAsync(CancellationToken cancellationToken);

    Task<InitializationOperationResult> ImportLicenseAsync(
        byte[] content,
        CancellationToken cancellationToken);

    Task<InitializationOperationResult> InstallServiceAsync(CancellationToken cancellationToken);

    Task<InitializationOperationResult> ConfigureStartupAsync(CancellationToken cancellationToken);

    Task<InitializationOperationResult> RunHealthCheckAsync(CancellationToken cancellationToken);
}
