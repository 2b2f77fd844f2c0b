/*
 * Feeds hand-built SCSI LOG SENSE pages to ScsiLogSenseParser and checks that the parameter walk
 * stops at the page length in bytes 2–3. One page is a temperature page whose general parameter
 * holds the reading; the other is an informational-exceptions page whose parameter carries an
 * ASC/ASCQ pair.
 */
using PrivaVex.DiskHealth.Parsing;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class ScsiLogSenseParserTests
{
    /// <summary>
    /// The two bytes form one big-endian value. 0x0028 is 40, taken as Celsius. 0x0139 is 313,
    /// taken as Kelvin: 313 − 273.15 = 39.85. 0x00B4 (180) fits neither band and gives null.
    /// </summary>
    [Theory]
    [InlineData((byte)0x00, (byte)0x28, 40.0)]
    [InlineData((byte)0x01, (byte)0x39, 39.85)]
    [InlineData((byte)0x00, (byte)0xB4, null)]
    public void ParseTemperatureCelsius_TakesCelsiusOrKelvinBand(byte high, byte low, double? expected)
    {
        // A non-general parameter first, which the walk skips, then general parameter 0x0000.
        byte[] page = [0x0D, 0, 0, 12, 0, 1, 0, 2, 0, 0x30, 0, 0, 0, 2, high, low];

        double? celsius = ScsiLogSenseParser.ParseTemperatureCelsius(page);

        Assert.Equal(expected.HasValue, celsius.HasValue);
        if (expected is { } value)
        {
            Assert.Equal(value, celsius!.Value, 2);
        }
    }

    [Fact]
    public void ParseInformationalExceptions_ReadsAscAndAscqWithinThePageLength()
    {
        byte[] predicted = [0x2F, 0, 0, 8, 0, 0, 0, 4, 0x5D, 0x10, 0x28, 0];
        // The page length (4) ends the walk before a general parameter lying past it.
        byte[] truncated = [0x2F, 0, 0, 4, 0, 1, 0, 0, 0, 0, 0, 2, 0x5D, 0x10];

        Assert.Equal(((byte?)0x5D, (byte?)0x10), ScsiLogSenseParser.ParseInformationalExceptions(predicted));
        Assert.Equal(((byte?)null, (byte?)null), ScsiLogSenseParser.ParseInformationalExceptions(truncated));
        Assert.Equal(8, ScsiLogSenseParser.ParsePageLength(predicted));
    }
}
