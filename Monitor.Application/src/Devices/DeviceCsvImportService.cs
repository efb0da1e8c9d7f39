/*
 * Reads a CSV document, maps its header names to column positions, and turns each later row into a
 * DeviceDefinition that DeviceManagementService.CreateAsync stores. Before the rows it works out
 * how many devices the licence still allows, and each created device uses up one place. Once that
 * count reaches zero, the rows that follow are skipped without being parsed. Rows with unreadable
 * numbers, validation errors or conflicts come back as Failed results and do not stop the import.
 * The report counts every outcome and names the encoding the reader detected.
 */
using System.Globalization;

namespace Monitor.Application.Devices;

/// <summary>
/// Imports devices from a CSV file whose header row names the DeviceDefinition fields. Each row is
/// created on its own, so one refused row does not stop the others.
/// </summary>
public sealed class DeviceCsvImportService
{
    private readonly IDeviceCsvReader _reader;
    private readonly DeviceManagementService _devices;
    private readonly IDeviceCapacityProvider _capacity;

    public DeviceCsvImportService(
        IDeviceCsvReader reader,
        DeviceManagementService devices,
        IDeviceCapacityProvider capacity)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _capacity = capacity ?? throw new ArgumentNullException(nameof(capacity));
    }

    /// <summary>
    /// Rows are handled one after another, because each row's capacity check depends on the devices
    /// created by the rows before it.
    /// </summary>
    public async Task<DeviceImportReport> ImportAsync(
        string fileName,
        Stream stream,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var document = await _reader.ReadAsync(stream, cancellationToken);
        // An empty file cannot be mapped by header, so it throws instead of returning a report
        // with no rows.
        if (document.Rows.Count == 0)
        {
            throw new InvalidDataException("The CSV file has no header row.");
        }

        // Header names are trimmed and matched without regard to case, so " ioport" finds IoPort.
        // When a name appears twice, the first column wins.
        var columns = document.Rows[0]
            .Select((name, index) => (Name: name.Trim(), Index: index))
            .GroupBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);
        // Deleted devices are not listed, so they no longer count against the licence.
        var remaining = await _capacity.GetMaxDevicesAsync(cancellationToken)
            - (await _devices.ListAsync(false, cancellationToken)).Count;
        var results = new List<DeviceImportRowResult>();
        // Row 0 is the header, so data starts at index 1. The RowNumber passed on is index + 1,
        // which makes the first data row row 2, as the file shows it.
        for (var index = 1; index < document.Rows.Count; index++)
        {
            var row = document.Rows[index];
            // A blank line, often left at the end of a file, is not a device.
            if (row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            // A column missing from the header, or a row shorter than the header, reads as an
            // empty string rather than throwing.
            string Cell(string name) =>
                columns.TryGetValue(name, out var column) && column < row.Count ? row[column].Trim() : string.Empty;

            var deviceCode = Cell(nameof(DeviceDefinition.DeviceCode));
            // A blank code is passed as null, so a skipped or failed row reports no code instead
            // of an empty one.
            results.Add(await ImportRowAsync(index + 1, deviceCode.Length == 0 ? null : deviceCode, Cell, remaining, now, cancellationToken));
            // Only a created device uses up a place; failed and skipped rows do not. With a limit
            // of 10 and 8 listed devices, remaining starts at 2, and after two successful rows
            // every later row is skipped.
            if (results[^1].Outcome == DeviceImportRowOutcome.Succeeded)
            {
                remaining--;
            }
        }

        // TotalRows counts only the non-blank data rows that produced a result, so it equals
        // Succeeded + Failed + Skipped.
        return new DeviceImportReport(
            results.Count,
            results.Count(result => result.Outcome == DeviceImportRowOutcome.Succeeded),
            results.Count(result => result.Outcome == DeviceImportRowOutcome.Failed),
            results.Count(result => result.Outcome == DeviceImportRowOutcome.Skipped),
            document.EncodingName,
            results);
    }

    /// <summary>
    /// Any exception other than the three caught below leaves ImportAsync as well, and the whole
    /// import ends without a report.
    /// </summary>
    private async Task<DeviceImportRowResult> ImportRowAsync(
        int rowNumber,
        string? deviceCode,
        Func<string, string> cell,
        int remaining,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // A zero or negative remaining count skips the row before any cell is parsed or checked.
        if (remaining <= 0)
        {
            return new DeviceImportRowResult(rowNumber, deviceCode, DeviceImportRowOutcome.Skipped, null,
                "已达到许可证允许的设备数量上限。");
        }

        // Unreadable numbers are reported with the validator's field errors, as one message.
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        int Number(string name)
        {
            // An unreadable number records an error and stands in as 0, so the definition can
            // still be built and every bad field is collected before the row fails.
            if (int.TryParse(cell(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            errors[name] = "必须填写整数。";
            return 0;
        }

        // When AiRangeMaxVolt does not parse, range stays 0 and the error is recorded.
        if (!double.TryParse(cell(nameof(DeviceDefinition.AiRangeMaxVolt)), NumberStyles.Float, CultureInfo.InvariantCulture, out var range))
        {
            errors[nameof(DeviceDefinition.AiRangeMaxVolt)] = "必须填写数字。";
        }

        var definition = new DeviceDefinition(
            cell(nameof(DeviceDefinition.DeviceCode)),
            cell(nameof(DeviceDefinition.Site)),
            cell(nameof(DeviceDefinition.Workshop)),
            cell(nameof(DeviceDefinition.Line)),
            cell(nameof(DeviceDefinition.IoIp)),
            Number(nameof(DeviceDefinition.IoPort)),
            Number(nameof(DeviceDefinition.ModbusUnitId)),
            range,
            cell(nameof(DeviceDefinition.KvmIp)),
            cell(nameof(DeviceDefinition.KvmHostName)),
            cell(nameof(DeviceDefinition.KvmMacAddress)),
            cell(nameof(DeviceDefinition.KvmImageVersion)),
            cell(nameof(DeviceDefinition.KvmAppVersion)),
            Number(nameof(DeviceDefinition.RedChannel)),
            Number(nameof(DeviceDefinition.YellowChannel)),
            Number(nameof(DeviceDefinition.GreenChannel)),
            Number(nameof(DeviceDefinition.OnThresholdMv)),
            Number(nameof(DeviceDefinition.OffThresholdMv)));
        try
        {
            // Parse errors throw inside the try, so CreateAsync is never called for the row, and
            // the catch turns it into a Failed result in the same way as a validation or conflict
            // error.
            if (errors.Count > 0)
            {
                throw new DeviceValidationException(errors);
            }

            var created = await _devices.CreateAsync(definition, now, cancellationToken);
            return new DeviceImportRowResult(rowNumber, created.DeviceCode, DeviceImportRowOutcome.Succeeded, created, null);
        }
        catch (Exception exception) when (exception is DeviceValidationException
            or DeviceCodeConflictException or DeviceEndpointConflictException)
        {
            // The exception's message becomes the row's message, for example every "field: error"
            // pair of a DeviceValidationException joined into one line.
            return new DeviceImportRowResult(rowNumber, deviceCode, DeviceImportRowOutcome.Failed, null, exception.Message);
        }
    }
}
