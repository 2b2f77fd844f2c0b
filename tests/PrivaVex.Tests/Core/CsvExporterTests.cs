/*
 * Checks the CSV writer. FormatRow turns one row of fields into a line and quotes a field only
 * when it holds the separator, a quote or a line break. Write renders a header row plus one getter
 * per column for each item into a UTF-8 file.
 */
using System.Text;
using PrivaVex.Core.Export;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class CsvExporterTests
{
    [Fact]
    public void FormatRow_QuotesOnlyFieldsThatNeedIt()
    {
        string row = CsvExporter.FormatRow(["plain", "a,b", "say \"hi\"", "two\nlines", null]);

        // Embedded quotes are doubled inside their quoted field, and the newline stays literal
        // inside its quotes. The null field becomes an empty cell after the last comma.
        Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\",\"two\nlines\",", row);
    }

    [Fact]
    public void FormatRow_CustomSeparator_QuotesThatSeparatorNotTheComma()
    {
        // With ';' as the separator, '1,5' stays bare, because only the active separator forces
        // quoting.
        Assert.Equal("1,5;\"a;b\"", CsvExporter.FormatRow(["1,5", "a;b"], ";"));
    }

    [Fact]
    public void Write_WithGetters_WritesBomHeaderAndCrlfRows()
    {
        // A GUID in the file name keeps parallel runs apart, and the finally block removes the
        // file even when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), "privavex-csv-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            CsvExporter.Write(
                path,
                headers: new[] { "Sensor", "Unit" },
                items: new[] { ("GPU", "°C"), ("Fan, rear", "RPM") },
                getters: new Func<(string Label, string Unit), string>[] { e => e.Label, e => e.Unit });

            // The file starts with the three-byte UTF-8 preamble, and every row ends in CRLF, the
            // last one included.
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3));
            Assert.Equal("Sensor,Unit\r\nGPU,°C\r\n\"Fan, rear\",RPM\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
