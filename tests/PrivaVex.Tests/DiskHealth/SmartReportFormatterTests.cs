/*
 * Checks the disk health text report and the attribute CSV that SmartReportFormatter produces.
 * ReadDisk runs made-up SMART sectors through AtaSmartParser and HealthScorer, so the report shows
 * parsed attributes and a computed score rather than hand-set ones. The text tests match
 * fixed-width lines exactly, and the CSV test writes a temp file and reads its bytes back.
 */
using System.Text;
using PrivaVex.Core.Models;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;
using PrivaVex.DiskHealth.Services;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class SmartReportFormatterTests
{
    private static DiskInfo ReadDisk()
    {
        // Only attribute 0x05 gets a threshold (36). The other two find no entry in the thresholds
        // sector, so they show 0 in both the table and the CSV.
        IReadOnlyList<SmartAttribute> attributes = AtaSmartParser.ParseAttributes(
            SmartSectors.Data((0x05, 100, 100, 0), (0x09, 98, 98, 10_000), (0xC2, 35, 20, 35)),
            AtaSmartParser.ParseThresholds(SmartSectors.Thresholds((0x05, 36))));
        HealthAssessment health = HealthScorer.Score(new DiskHealthInput(true, null, false, attributes, null, 10_000, null, null, 7200));
        return new DiskInfo
        {
            DiskNumber = 1,
            DevicePath = @"\\.\PhysicalDrive1",
            Model = "ST1000DM003-1CH162",
            Serial = "Z1D5ABCD",
            Firmware = "CC47",
            BusType = STORAGE_BUS_TYPE.BusTypeSata,
            MediaType = DiskMediaType.Hdd,
            CapacityBytes = 1_000_204_886_016,
            VolumeLetters = ["D:"],
            HealthScore = health.Score,
            Health = health.Status,
            LifespanPercent = health.LifespanPercent,
            LifespanBasis = health.LifespanBasis,
            TemperatureCelsius = AtaSmartParser.TryGetTemperatureCelsius(attributes),
            TemperatureSource = "SMART attribute",
            Rpm = 7200,
            PowerOnHours = 10_000,
            Attributes = attributes,
            HealthReasons = health.Reasons,
            SmartAvailable = true,
            SmartSupport = AtaSmartSupport.SupportedAndEnabled,
        };
    }

    [Fact]
    public void FormatReport_ListsTheDiskFactsAndTheAttributeTable()
    {
        string[] lines = SmartReportFormatter.FormatReport(ReadDisk(), new DateTime(2024, 5, 6, 7, 8, 9)).Split(Environment.NewLine);

        Assert.Equal(["OBLAVIO Toolkit - Disk Health Report", "Generated: 2024-05-06 07:08:09", "", "Disk 1"], lines[..4]);
        Assert.Contains("Bus                   SATA", lines);
        // 1,000,204,886,016 bytes divided by 1024³ is about 931.5, so capacity is printed in
        // binary gigabytes with one decimal.
        Assert.Contains("Capacity              931.5 GB", lines);
        Assert.Contains("Health                Good (98 / 100)", lines);
        Assert.Contains("Remaining life        98% (heuristic estimate)", lines);
        Assert.Contains("Temperature           35 °C (source: SMART attribute)", lines);
        // ReadDisk sets no power-on rule, so this row reads unavailable even though PowerOnHours
        // is set.
        Assert.Contains("Power-on hours rule   unavailable", lines);
        Assert.Contains("SMART support         SMART supported and enabled", lines);
        // A table row is the id padded to 7 characters and the name left-aligned in 26. Then come
        // current (8), worst (7), threshold (11) and raw (12), each right-aligned, followed by two
        // spaces and the status.
        Assert.Contains("0x05   " + "Reallocated Sector Count  " + "     100" + "    100" + "         36" + "           0" + "  OK", lines);
        Assert.Contains("0x09   " + "Power-On Hours            " + "      98" + "     98" + "          0" + "       10000" + "  OK", lines);
    }

    [Fact]
    public void FormatReport_UnreadDisk_SaysUnavailable()
    {
        // A DiskInfo holding only a number and an UnavailableReason still formats: absent fields
        // read unavailable, the score is unavailable, and the reason is printed.
        string report = SmartReportFormatter.FormatReport(new DiskInfo { DiskNumber = 3, UnavailableReason = "Could not open." });

        Assert.Contains("Model                 unavailable", report);
        Assert.Contains("Health                Unknown (score unavailable)", report);
        Assert.Contains("Could not open.", report);
        Assert.Contains("No SMART attributes were decoded.", report);
    }

    [Fact]
    public void WriteAttributeCsv_WritesHeaderAndOneRowPerAttribute()
    {
        DiskInfo disk = ReadDisk();
        // The GUID prefix keeps the temp file unique, and the suggested name is appended so the
        // last assertion can check it.
        string path = Path.Combine(Path.GetTempPath(), "privavex-" + Guid.NewGuid().ToString("N") + "-" + SmartReportFormatter.SuggestedFileName(disk));
        try
        {
            SmartReportFormatter.WriteAttributeCsv(path, disk);

            byte[] bytes = File.ReadAllBytes(path);
            // The file starts with the 3-byte UTF-8 preamble, so the text is decoded from offset 3
            // and compared with CRLF-terminated rows.
            string text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3));
            Assert.Equal(
                "Id,Name,Current,Worst,Threshold,Raw,Status\r\n" +
                "0x05,Reallocated Sector Count,100,100,36,0,OK\r\n" +
                "0x09,Power-On Hours,98,98,0,10000,OK\r\n" +
                "0xC2,Temperature,35,20,0,35,OK\r\n",
                text);
            // FormatAttributeCsv returns the same text without the preamble, so the file is that
            // text preceded by the BOM.
            Assert.Equal(SmartReportFormatter.FormatAttributeCsv(disk), text);
            Assert.EndsWith("disk1-smart.csv", path);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
