/*
 * Checks the CSV formatting of temperature logs and the file logger that writes them. The long
 * layout writes one row per sensor per poll. The wide layout writes one row per poll, with one
 * column per sensor fixed by the first poll. The logger writes only between Start and Stop, and
 * ShouldAutoStop compares the elapsed time with a maximum duration in seconds.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class SensorLogTests
{
    private static readonly DateTime Poll = new(2026, 5, 14, 14, 30, 12);

    private static SensorLogEntry Entry(string source, string label, string value) =>
        new(Poll, source, label, value, "°C", "Ok");

    [Fact]
    public void LongRow_FollowsTheHeaderOrderAndQuotesTheSeparator()
    {
        Assert.Equal("Time;Sensor;Source;Value;Unit;Status", SensorLogCsvFormatter.FormatLongHeader(";"));
        // A label containing the separator is wrapped in double quotes, and the time format passed
        // here replaces the full date-and-time stamp.
        Assert.Equal("14:30:12;\"Disk A (C:; D:)\";SMART;41;°C;Ok",
            SensorLogCsvFormatter.FormatLongRow(Entry("SMART", "Disk A (C:; D:)", "41"), ";", "HH:mm:ss"));
    }

    [Fact]
    public void WideRow_PutsTheTimeFirstAndOneColumnPerSensor()
    {
        Assert.Equal("Time,CPU|°C,GPU|°C", SensorLogCsvFormatter.FormatWideHeader(
            [SensorLogCsvFormatter.FormatWideColumnHeader("CPU", "°C"), SensorLogCsvFormatter.FormatWideColumnHeader("GPU", "°C")]));
        // An empty value stays an empty field, so the row ends with a bare comma.
        Assert.Equal("2026-05-14 14:30:12,55,", SensorLogCsvFormatter.FormatWideRow(Poll, ["55", ""]));
    }

    [Theory]
    [InlineData(TemperatureLogFormat.Long,
        "Time,Sensor,Source,Value,Unit,Status\r\n" +
        "2026-05-14 14:30:12,CPU,WMI,50,°C,Ok\r\n2026-05-14 14:30:12,GPU,Intel,40,°C,Ok\r\n" +
        "2026-05-14 14:30:12,CPU,WMI,51,°C,Ok\r\n2026-05-14 14:30:12,Disk,SMART,35,°C,Ok\r\n")]
    [InlineData(TemperatureLogFormat.Wide,
        "Time,CPU|°C,GPU|°C\r\n2026-05-14 14:30:12,50,40\r\n2026-05-14 14:30:12,51,\r\n")]
    public void FileLogger_WritesEachPollInTheConfiguredLayout(TemperatureLogFormat format, string expected)
    {
        string directory = Path.Combine(Path.GetTempPath(), "privavex-thermal-" + Guid.NewGuid().ToString("N"));
        try
        {
            // An empty separator and an empty time format fall back to a comma and a full
            // date-and-time stamp, as the expected text shows. A maximum of 0 sets no time limit.
            using (var logger = new SensorFileLogger(directory, "log.csv", format, "", "", 0))
            {
                logger.Start();
                logger.Write(Poll, [Entry("WMI", "CPU", "50"), Entry("Intel", "GPU", "40")]);
                // The GPU left and a disk appeared: wide keeps its first columns.
                logger.Write(Poll, [Entry("WMI", "CPU", "51"), Entry("SMART", "Disk", "35")]);
                logger.Stop();
                // This write comes after Stop, so the 99 °C row must not reach the file.
                logger.Write(Poll, [Entry("WMI", "CPU", "99")]);
                // With a maximum of 0 the logger does not ask to stop, even a day later.
                Assert.False(logger.ShouldAutoStop(DateTime.UtcNow.AddDays(1)));
            }

            // The file is read after the logger is disposed, and every row ends with CRLF.
            Assert.Equal(expected, File.ReadAllText(Path.Combine(directory, "log.csv")));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void FileLogger_ShouldAutoStop_OnceTheMaximumDurationHasPassed()
    {
        string directory = Path.Combine(Path.GetTempPath(), "privavex-thermal-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The maximum is 600 seconds, and the check is inclusive: 599 s falls short, 600 s
            // reaches it.
            using var logger = new SensorFileLogger(directory, "log.csv", TemperatureLogFormat.Long, ",", "", 600);
            logger.Start();
            var started = logger.StartedUtc!.Value;

            Assert.False(logger.ShouldAutoStop(started.AddSeconds(599)));
            Assert.True(logger.ShouldAutoStop(started.AddSeconds(600)));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}
