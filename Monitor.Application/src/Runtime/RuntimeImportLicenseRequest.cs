namespace Monitor.Application.Runtime;

/// <summary>
/// Stores imported runtime license content read from one file.
/// </summary>
/// <param name="Content">Stores the file contents that contain the imported payload reference.</param>
public sealed record RuntimeImportLicenseRequest(byte[] Content);
