namespace Monitor.Application.Devices;

/// <summary>
/// A CSV file as read: the name of the encoding that was detected and its rows of fields, the
/// header row first.
/// </summary>
public sealed record DeviceCsvDocument(
    string EncodingName,
    IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// One data row of an import; RowNumber counts file rows from 1 with the header as row 1.
/// </summary>
public sealed record DeviceImportRowResult(
    int RowNumber,
    string? DeviceCode,
    DeviceImportRowOutcome Outcome,
    DeviceRecord? Device,
    string? Message);

public sealed record DeviceImportReport(
    int TotalRows,
    int Succeeded,
    int Failed,
    int Skipped,
    string EncodingName,
    IReadOnlyList<DeviceImportRowResult> Rows);
