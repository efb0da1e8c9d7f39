/*
 * Validates and stores license settings: an absolute license path, a non-negative clock rollback
 * tolerance (zero allowed) and required features, defaulting to empty.
 */
namespace Monitor.Infrastructure.Licensing;

public sealed record LicenseRuntimeOptions
{
    public LicenseRuntimeOptions(string licensePath, TimeSpan clockRollbackTolerance, IReadOnlyCollection<string>? requiredFeatures = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licensePath);
        ArgumentOutOfRangeException.ThrowIfLessThan(clockRollbackTolerance, TimeSpan.Zero);

        // A relative path is resolved once against the current directory, so later directory
        // changes don't move it.
        LicensePath = Path.GetFullPath(licensePath);
        ClockRollbackTolerance = clockRollbackTolerance;
        // ToArray snapshots the caller's collection, so later changes to it don't reach these
        // options.
        RequiredFeatures = requiredFeatures?.ToArray() ?? [];
    }

    public string LicensePath { get; }

    public TimeSpan ClockRollbackTolerance { get; }

    public IReadOnlyCollection<string> RequiredFeatures { get; }
}
