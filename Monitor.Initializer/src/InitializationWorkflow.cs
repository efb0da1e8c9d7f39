/*
 * Runs a fixed sequence of setup steps one call at a time and hands each step's real work to the
 * injected operations object. The step list comes from the enum's values, and a single index marks
 * the next step to run. Each RunCurrentStepAsync call checks the caller's input for that step,
 * runs the matching operation, and moves the index forward only when the operation succeeds, so
 * the next call retries a failed step. The results of two steps are kept as MachineId and
 * ReportPath.
 */
namespace Monitor.Initializer;

public sealed class InitializationWorkflow
{
    /// <summary>
    /// Enum.GetValues returns the values sorted by their underlying value, so that numeric order is
    /// the order in which the steps run.
    /// </summary>
    private static readonly InitializationStep[] Steps = Enum.GetValues<InitializationStep>();
    private readonly IInitializationOperations _operations;
    private int _currentStepIndex;

    public InitializationWorkflow(IInitializationOperations operations)
    {
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
    }

    /// <summary>
    /// The index is clamped so that reading this after completion doesn't go past the array. If
    /// Steps holds eight values, an index of 8 still returns Steps[7].
    /// </summary>
    public InitializationStep CurrentStep => Steps[Math.Min(_currentStepIndex, Steps.Length - 1)];

    public bool IsComplete => _currentStepIndex >= Steps.Length;

    public string? MachineId { get; private set; }

    public string? ReportPath { get; private set; }

    public async Task<InitializationOperationResult> RunCurrentStepAsync(
        InitializationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Once every step has run, further calls succeed without doing any work and return the
        // stored machine ID and report path.
        if (IsComplete)
        {
            return InitializationOperationResult.Success(
                "初始化已完成。",
                MachineId,
                ReportPath);
        }

        // Input errors come back as failures before any operation runs, and the index stays where
        // it is.
        var validationError = ValidateInput(CurrentStep, request);
        if (validationError is not null)
        {
            return InitializationOperationResult.Failure(validationError);
        }

        var result = CurrentStep switch
        {
            InitializationStep.Environment => await _operations
                .InspectEnvironmentAsync(cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.Directories => await _operations
                .PrepareDirectoriesAsync(cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.Administrator => await _operations
                .CreateAdministratorAsync(
                    new AdministratorInitializationRequest(
                        request.Username,
                        request.Password,
                        request.StartupMode),
                    cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.MachineIdentity => await _operations
                .GetMachineIdentityAsync(cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.License => await _operations
                .ImportLicenseAsync(request.LicenseContent, cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.Service => await _operations
                .InstallServiceAsync(cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.Startup => await _operations
                .ConfigureStartupAsync(cancellationToken)
                .ConfigureAwait(false),
            InitializationStep.HealthReport => await _operations
                .RunHealthCheckAsync(cancellationToken)
                .ConfigureAwait(false),
            _ => throw new InvalidOperationException("Unknown initialization step.")
        };

        // A failed operation leaves the index unchanged, so the caller can correct the problem and
        // call again to retry the same step.
        if (!result.Succeeded)
        {
            return result;
        }

        // These values are taken only from the successful results of these two steps; no other
        // step's value is kept.
        if (CurrentStep == InitializationStep.MachineIdentity)
        {
            MachineId = result.Value;
        }
        else if (CurrentStep == InitializationStep.HealthReport)
        {
            ReportPath = result.ArtifactPath;
        }

        _currentStepIndex++;
        return result;
    }

    private static string? ValidateInput(
        InitializationStep step,
        InitializationRequest request)
    {
        // Only the administrator and license steps need input. A username of only whitespace is
        // rejected, but a password of spaces passes because only emptiness is checked. A null or
        // zero-length license array is rejected.
        return step switch
        {
            InitializationStep.Administrator when
                string.IsNullOrWhiteSpace(request.Username) ||
                string.IsNullOrEmpty(request.Password) => "请输入管理员用户名和密码。",
            InitializationStep.License when
                request.LicenseContent is not { Length: > 0 } => "请选择有效的License文件。",
            _ => null
        };
    }
}
