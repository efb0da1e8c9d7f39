/*
 * Validates history requests, checks the caller's role, then passes the request to the injected
 * store. QueryAsync and ExportCsvAsync both run Normalize first, so the store only sees a bounded
 * time range and filters that are either trimmed or null. Only QueryAsync limits results by
 * category according to role. Export and clear simply require an administrator. The store
 * reference is the only state the class keeps.
 */
namespace Monitor.Application.History;

/// <summary>
/// Enforces the 7-day query boundary, admin-only export/clear access, and CSV escaping.
/// </summary>
public sealed class HistoryService
{
    /// <summary>
    /// The comparison in Normalize treats this limit as inclusive: a range from one Monday 00:00 to
    /// the next Monday 00:00 is exactly seven days and passes, while one tick more is rejected.
    /// </summary>
    private static readonly TimeSpan MaximumQueryRange = TimeSpan.FromDays(7);
    private readonly IHistoryStore _store;

    public HistoryService(IHistoryStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<IReadOnlyList<HistoryRecord>> QueryAsync(
        HistoryQuery query,
        HistoryAccessRole role,
        CancellationToken cancellationToken = default)
    {
        var normalized = Normalize(query);
        // Normalization runs before authorization, so a malformed range raises ArgumentException
        // even for a role that would be refused.
        return _store.QueryAsync(AuthorizeQuery(normalized, role), cancellationToken);
    }

    public async Task<byte[]> ExportCsvAsync(
        HistoryQuery query,
        HistoryAccessRole role,
        CancellationToken cancellationToken = default)
    {
        if (role != HistoryAccessRole.Administrator)
            throw new UnauthorizedAccessException("Only an administrator can export history.");

        var normalized = Normalize(query);
        // No category check is applied here, so an administrator's export includes every category
        // the query selects.
        var records = await _store.QueryAsync(normalized, cancellationToken);
        var builder = new System.Text.StringBuilder();
        AppendRow(builder, new[]
        {
            "Category", "DeviceCode", "Location", "EventType", "OldValue", "NewValue", "OccurredAt", "EndedAt", "OperatorId", "Details"
        });

        foreach (var record in records)
        {
            // Cancellation is checked once per row because building the CSV is synchronous once
            // the records are loaded.
            cancellationToken.ThrowIfCancellationRequested();
            AppendRow(builder, new[]
            {
                record.Category.ToString(),
                record.DeviceCode,
                record.Location,
                record.EventType,
                record.OldValue,
                record.NewValue,
                FormatTimestamp(record.OccurredAt),
                record.EndedAt is null ? null : FormatTimestamp(record.EndedAt.Value),
                record.OperatorId,
                record.Details
            });
        }

        // GetBytes does not emit the byte order mark, so the preamble is copied in front by hand.
        // The file therefore starts with a UTF-8 BOM that readers can use to detect the encoding.
        var encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        var preamble = encoding.GetPreamble();
        var content = encoding.GetBytes(builder.ToString());
        var result = new byte[preamble.Length + content.Length];
        preamble.CopyTo(result, 0);
        content.CopyTo(result, preamble.Length);
        return result;
    }

    public Task<HistoryClearResult> ClearAsync(
        HistoryClearRequest request,
        HistoryAccessRole role,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (role != HistoryAccessRole.Administrator)
            throw new UnauthorizedAccessException("Only an administrator can clear history.");

        // Blank or whitespace-only filters become null, the same rule Normalize applies to
        // queries.
        var normalized = request with
        {
            DeviceCode = NormalizeOptional(request.DeviceCode),
            EventType = NormalizeOptional(request.EventType)
        };
        return _store.ClearAsync(normalized, cancellationToken);
    }

    private static HistoryQuery Normalize(HistoryQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (query.To < query.From)
            throw new ArgumentException("History query end time cannot be earlier than start time.", nameof(query));
        if (query.To - query.From > MaximumQueryRange)
            throw new ArgumentException("History query range cannot exceed seven days.", nameof(query));

        return query with
        {
            DeviceCode = NormalizeOptional(query.DeviceCode),
            EventType = NormalizeOptional(query.EventType)
        };
    }

    private static HistoryQuery AuthorizeQuery(HistoryQuery query, HistoryAccessRole role)
    {
        if (role == HistoryAccessRole.Administrator)
            return query;
        if (role == HistoryAccessRole.Operator && query.Category == HistoryCategory.Fault)
            return query;
        if (role == HistoryAccessRole.Operator)
            throw new UnauthorizedAccessException("An operator can only view fault history.");

        // Any role value other than Administrator or Operator ends up here.
        throw new UnauthorizedAccessException("The history access role is invalid.");
    }

    /// <summary>
    /// For example, "  A12 " becomes "A12", while "   " and null both become null.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    private static void AppendRow(
        System.Text.StringBuilder builder,
        IReadOnlyList<string?> values)
    {
        for (var index = 0; index < values.Count; index++)
        {
            if (index > 0)
                builder.Append(',');
            builder.Append(Escape(values[index]));
        }

        // AppendLine writes Environment.NewLine, so the row terminator depends on the host
        // platform.
        builder.AppendLine();
    }

    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // A leading =, +, - or @ is prefixed with an apostrophe so spreadsheet programs do not
        // evaluate the cell as a formula. As a result, "-5" is exported as '-5.
        var protectedValue = value[0] is '=' or '+' or '-' or '@' ? "'" + value : value;
        // A value containing a separator, quote or line break is wrapped in quotes, with any inner
        // quotes doubled. For example, =a,"b" is written as "'=a,""b""".
        return protectedValue.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + protectedValue.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : protectedValue;
    }

    private static string FormatTimestamp(DateTimeOffset value)
    {
        // Converting to UTC before writing the round-trip format means timestamps with different
        // offsets sort consistently as text.
        return value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }
}
