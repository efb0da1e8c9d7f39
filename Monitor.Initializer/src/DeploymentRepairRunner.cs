/*
 * Re-runs the environment check, service installation and console startup configuration, in that
 * order, to repair a deployment without touching directories, the administrator or the license.
 * The first step that fails ends the run and its result is returned unchanged. Only if all three
 * succeed is a combined success result built.
 */
namespace Monitor.Initializer;

public sealed class DeploymentRepairRunner
{
    private readonly IInitializationOperations _operations;

    public DeploymentRepairRunner(IInitializationOperations operations)
    {
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
    }

    public async Task<InitializationOperationResult> RunAsync(
        CancellationToken cancellationToken = default)
    {
        var environment = await _operations
            .InspectEnvironmentAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!environment.Succeeded)
        {
            return environment;
        }

        var service = await _operations
            .InstallServiceAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!service.Succeeded)
        {
            return service;
        }

        var startup = await _operations
            .ConfigureStartupAsync(cancellationToken)
            .ConfigureAwait(false);
        // On success the individual step messages are replaced by one summary; the second argument
        // carries "RCS.Monitor.Service".
        return startup.Succeeded
            ? InitializationOperationResult.Success(
                "Monitor.Service恢复策略与Console启动守护已修复。",
                "RCS.Monitor.Service")
            : startup;
    }
}
