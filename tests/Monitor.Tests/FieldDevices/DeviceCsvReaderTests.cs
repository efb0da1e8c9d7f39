/*
 * Tests that DeviceCsvReader detects the encoding of UTF-8 (with and without a BOM) and GB18030
 * bytes, and that it parses quoted fields holding commas, doubled quotes and CRLF line breaks into
 * rows.
 */
using System.Text;
using Monitor.Infrastructure.Imports;

namespace Monitor.Tests.FieldDevices;

public sealed class DeviceCsvReaderTests
{
    [Theory]
    [InlineData("UTF-8", true)]
    [InlineData("UTF-8", false)]
    [InlineData("GB18030", false)]
    public async Task DetectsTheEncodingAndKeepsQuotedCommasQuotesAndLineBreaks(string encodingName, bool bom)
    {
        // .NET Core doesn't offer GB18030 until the code pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = "设备编号,车间\r\nD1,\"一车间, A区\r\n\"\"北\"\"\"\r\nD2,二车间\r\n";
        // Only the UTF-8 rows can carry a BOM. The GB18030 case always has bom set to false.
        byte[] bytes = [.. (bom ? Encoding.UTF8.GetPreamble() : []), .. Encoding.GetEncoding(encodingName).GetBytes(text)];

        var document = await new DeviceCsvReader().ReadAsync(new MemoryStream(bytes));

        // The detected name must be "UTF-8" whether a BOM is present or not.
        Assert.Equal(encodingName, document.EncodingName);
        Assert.Equal(
            new[] { new[] { "设备编号", "车间" }, new[] { "D1", "一车间, A区\r\n\"北\"" }, new[] { "D2", "二车间" } },
            document.Rows);
    }
}
