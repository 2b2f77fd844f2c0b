/*
 * Checks PowerOnHoursDecoder against model- and firmware-specific unit rules. Each case passes a
 * raw SMART value with a model, a firmware, and optional ataMajor and sata300 hints, and expects a
 * decoded hour count. The ratios in the data show the scaling: 6000 to 100 is a factor of 60, 7200
 * to 2 is 3600, and 7200 to 60 is 120.
 */
using PrivaVex.DiskHealth.Parsing;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class PowerOnHoursDecoderTests
{
    [Theory]
    [InlineData(1000UL, "WDC WD10EZEX-08WN4A0", "01.01A01", null, null, 1000L)]
    [InlineData(6000UL, "INTEL SSDSA2CW080G3", "LB3I", null, null, 100L)]
    [InlineData(0xFF0DA9D3UL, "INTEL SSDSC2CW120A3", "400i", null, null, 640L)]
    [InlineData(7200UL, "FUJITSU MHV2080AH", "00850028", 6, null, 2L)]
    [InlineData(7200UL, "FUJITSU MHZ2250BH", "0081000D", 8, null, 7200L)]
    [InlineData(600UL, "HITACHI_DK23FA-40", "00J2A0A1", null, null, 10L)]
    [InlineData(600UL, "MAXTOR 6Y080P0", "YAR41BW0", null, false, 10L)]
    [InlineData(600UL, "MAXTOR STM3250310AS", "3.AAE", null, true, 600L)]
    [InlineData(7200UL, "SAMSUNG SP2504C", "VT100-33", null, false, 60L)]
    [InlineData(7200UL, "SAMSUNG HD103SJ", "1AJ10001", null, true, 7200L)]
    [InlineData(60UL, "CFD_CSSD-S6TM128NMPQ", "VM21", null, null, 10L)]
    [InlineData(60UL, "PLEXTOR PX-128M2P", "1.05", null, null, 10L)]
    public void Decode_AppliesTheModelUnitRule(ulong raw, string model, string firmware, int? ataMajor, bool? sata300, long expectedHours)
    {
        (long hours, string source) = PowerOnHoursDecoder.Decode(raw, model, "", firmware, ataMajor, sata300);

        Assert.Equal(expectedHours, hours);
        Assert.StartsWith("Power-on hours:", source);
    }

    [Fact]
    public void ResolveUnit_LeavesOutTheIntelMinuteFirmwareRule()
    {
        // ResolveUnit reports Hours for this Intel model and firmware even though Decode turns its
        // 6000 into 100, so that firmware rule is applied only in Decode.
        Assert.Equal(PowerOnHoursUnit.Hours, PowerOnHoursDecoder.ResolveUnit("INTEL SSDSA2CW080G3", "LB3I"));
        Assert.Equal(PowerOnHoursUnit.HalfMinutes, PowerOnHoursDecoder.ResolveUnit("SAMSUNG HM160HI", "HH100-12"));
    }
}
