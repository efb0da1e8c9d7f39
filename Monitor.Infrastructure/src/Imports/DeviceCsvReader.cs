using System.Text;
using Monitor.Application.Devices;

namespace Monitor.Infrastructure.Imports;

/// <summary>
/// Reads UTF-8 (with or without BOM) or, failing that, GB18030, which Chinese spreadsheets save CSV
/// in; fields may be quoted to hold commas, quotes and line breaks.
/// </summary>
public sealed class DeviceCsvReader : IDeviceCsvReader
{
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    static DeviceCsvReader()
    {
        // .NET Core ships only the Unicode encodings until the code-page provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public async Task<DeviceCsvDocument> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        var bytes = buffer.ToArray();

        if (bytes.AsSpan().StartsWith(Utf8Bom))
        {
            return new DeviceCsvDocument("UTF-8", Parse(StrictUtf8.GetString(bytes, Utf8Bom.Length, bytes.Length - Utf8Bom.Length)));
        }

        string text;
        try
        {
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return new DeviceCsvDocument("GB18030", Parse(Encoding.GetEncoding("GB18030").GetString(bytes)));
        }

        return new DeviceCsvDocument("UTF-8", Parse(text));
    }

    private static List<IReadOnlyList<string>> Parse(string text)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c is '\r' or '\n')
            {
                // CRLF ends one row, not two.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else
            {
                field.Append(c);
            }
        }

        // A file that ends with a line break has no further row.
        if (row.Count > 0 || field.Length > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        return rows;
    }
}
