namespace Monitor.Initializer;

/// <summary>
/// InitializationWorkflow runs the steps in declaration order: the machine id comes before the
/// licence because the licence is issued for it.
/// </summary>
public enum InitializationStep
{
    Environment,
    Directories,
    Administrator,
    MachineIdentity,
    License,
    Service,
    Startup,
    HealthReport
}
