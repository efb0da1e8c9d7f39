namespace Monitor.Initializer;

/// <summary>
/// Value carries what the user must see or copy (the machine id), ArtifactPath a file the step
/// wrote (the health report).
/// </summary>
public sealed record InitializationOperationResult(
    bool Succeeded,
    string Message,
    string? Value = null,
    string? ArtifactPath = null)
{
    public static InitializationOperationResult Success(
        string message,
        string? value = null,
        string? artifactPath = null) =>
        new(true, message, value, artifactPath);

    public static InitializationOperationResult Failure(string message) => new(false, message);
}
