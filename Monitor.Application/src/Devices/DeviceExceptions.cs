/*
 * Exceptions the device services throw; each carries the detail that caused it, and its message
 * names that detail for display.
 */
namespace Monitor.Application.Devices;

/// <summary>
/// Carries every field error at once, keyed by the DeviceDefinition property name.
/// </summary>
public sealed class DeviceValidationException(IReadOnlyDictionary<string, string> errors)
    : Exception(string.Join(" ", errors.Select(error => $"{error.Key}: {error.Value}")))
{
    /// <summary>
    /// Keys are DeviceDefinition property names, such as "IoPort". The message joins them as "Key:
    /// Value" pairs separated by spaces.
    /// </summary>
    public IReadOnlyDictionary<string, string> Errors { get; } = errors;
}

public sealed class DeviceNotFoundException(long id) : Exception($"Device {id} was not found.")
{
    public long Id { get; } = id;
}

public sealed class DeviceCodeConflictException(string deviceCode)
    : Exception($"Device code {deviceCode} is already in use.")
{
    public string DeviceCode { get; } = deviceCode;
}

/// <summary>
/// Field names the endpoint setting that clashed and Value names the value already in use.
/// </summary>
public sealed class DeviceEndpointConflictException(string field, string value)
    : Exception($"{field} {value} is already in use.")
{
    public string Field { get; } = field;

    public string Value { get; } = value;
}
