namespace Monitor.Initializer;

/// <summary>
/// Pending is written before the administrator is created, so a run cut short between the two
/// writes still knows that this setup made the administrator it finds.
/// </summary>
public enum InitializationMarkerStatus
{
    AdministratorPending,
    AdministratorCreated
}
