/*
 * Possible license states: valid, or one of seven reasons it is not.
 */
namespace Monitor.Application.Licensing;

public enum RuntimeLicenseState
{
    Valid,
    Missing,
    Invalid,
    Expired,
    MachineMismatch,
    ClockRollback,
    TrustedTimeInvalid,
    ConfigurationError
}
