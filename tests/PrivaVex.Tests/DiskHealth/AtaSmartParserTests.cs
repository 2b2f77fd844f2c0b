/*
 * Feeds hand-built ATA SMART data, threshold and IDENTIFY sectors from SmartSectors to
 * AtaSmartParser. It checks the decoded attributes with their joined thresholds, power-on hours
 * and temperature. It also checks the rotation rate, the SMART support state and the IDENTIFY
 * facts used when decoding power-on hours.
 */
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class AtaSmartParserTests
{
    [Fact]
    public void ParseAttributes_WithThresholds_DecodesEntriesTheWayTheReaderJoinsThem()
    {
        // Each tuple is id, current, worst, raw; the id-0 entry is an empty slot and is dropped
        // from the result.
        byte[] data = SmartSectors.Data(
            (0x05, 100, 100, 8),
            (0x00, 0, 0, 0),
            (0x09, 90, 90, 12345),
            (0xBE, 65, 50, 200),
            (0xC2, 35, 20, 0x0014_0024),
            (0xC5, 38, 38, 3));
        // Thresholds pair an id with a limit, and an attribute without a threshold entry, such as
        // 0x09, gets 0.
        byte[] thresholds = SmartSectors.Thresholds((0x05, 36), (0xC5, 36));

        IReadOnlyList<SmartAttribute> attributes = AtaSmartParser.ParseAttributes(data, AtaSmartParser.ParseThresholds(thresholds));

        Assert.Equal(new byte[] { 0x05, 0x09, 0xBE, 0xC2, 0xC5 }, attributes.Select(a => a.Id));
        SmartAttribute reallocated = attributes[0];
        Assert.Equal(("Reallocated Sector Count", 100, 100, 36, 8L), (reallocated.Name, reallocated.Current, reallocated.Worst, reallocated.Threshold, reallocated.Raw));
        Assert.Equal(0, attributes[1].Threshold);
        // 0xC5 is Warning even though its current value 38 is above its threshold 36, so severity
        // is not set by the threshold alone.
        Assert.Equal(AttributeSeverity.Warning, attributes[4].Severity);
        Assert.Equal(12345L, AtaSmartParser.TryGetPowerOnHours(attributes));
        // 190 reads 200 (outside 1..149), so the 194 reading (low 16 bits 0x24) is used.
        Assert.Equal(36.0, AtaSmartParser.TryGetTemperatureCelsius(attributes));
    }

    [Fact]
    public void ShortSectors_GiveNothing()
    {
        // 13-byte sectors yield no entries, and a 100-byte IDENTIFY block leaves SMART support
        // Unknown.
        Assert.Empty(AtaSmartParser.ParseAttributes(new byte[13]));
        Assert.Empty(AtaSmartParser.ParseThresholds(new byte[13]));
        Assert.Equal(AtaSmartSupport.Unknown, AtaSmartParser.ParseIdentify(new byte[100]).SmartSupport);
    }

    [Theory]
    [InlineData((ushort)0x0001, true, null)]
    [InlineData((ushort)7200, false, 7200)]
    [InlineData((ushort)0x0000, null, null)]
    public void ParseIdentify_RotationRate_GivesMediaAndRpm(ushort word217, bool? solidState, int? rpm)
    {
        // Word 217 set to 1 marks solid state with no rpm, any other nonzero value is the rpm of a
        // spinning disk, and 0 leaves both unknown.
        AtaIdentifyInfo info = AtaSmartParser.ParseIdentify(SmartSectors.Identify((217, word217)));

        Assert.Equal((solidState, rpm), (info.IsSolidState, info.Rpm));
    }

    [Theory]
    [InlineData((ushort)1, (ushort)1, AtaSmartSupport.SupportedAndEnabled)]
    [InlineData((ushort)1, (ushort)0, AtaSmartSupport.SupportedAndDisabled)]
    [InlineData((ushort)0, (ushort)1, AtaSmartSupport.Unsupported)]
    public void ParseSmartSupport_ReadsWords82And85(ushort word82, ushort word85, AtaSmartSupport expected)
    {
        // Bit 0 of word 82 is support and bit 0 of word 85 is enabled; without support, the
        // enabled bit is ignored.
        Assert.Equal(expected, AtaSmartParser.ParseIdentify(SmartSectors.Identify((82, word82), (85, word85))).SmartSupport);
    }

    [Fact]
    public void IdentifyFacts_ForThePowerOnHoursDecoder()
    {
        byte[] identify = SmartSectors.Identify((80, 0x01F0), (76, 0x0004));

        // 0x01F0 has bits 4 to 8 set, and the highest set bit gives major version 8. 0xFFFF counts
        // as not reported and gives 0.
        Assert.Equal(8, AtaSmartParser.ParseAtaMajorVersion(identify));
        // Bit 2 of word 76 means SATA 300 or better, and bit 1 alone does not. A 100-byte buffer
        // ends before word 76 and gives null.
        Assert.True(AtaSmartParser.ParseSata300OrBetter(identify));
        Assert.Equal(0, AtaSmartParser.ParseAtaMajorVersion(SmartSectors.Identify((80, 0xFFFF))));
        Assert.False(AtaSmartParser.ParseSata300OrBetter(SmartSectors.Identify((76, 0x0002), (77, 0x0002))));
        Assert.Null(AtaSmartParser.ParseSata300OrBetter(new byte[100]));
    }
}
