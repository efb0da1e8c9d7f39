namespace Monitor.Initializer;

/// <summary>
/// What the health report checks, apart from how it is written, so a test can give the report its
/// own findings.
/// </summary>
public interface IInitializationHealthSource
{
    Task<InitializationHealthSnapshot> ReadAsync(CancellationToken cancellationToken = default);
}
