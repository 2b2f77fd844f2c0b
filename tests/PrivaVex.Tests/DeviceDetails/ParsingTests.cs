/*
 * Table-driven checks of the small pure helpers behind device details. They cover slot designation
 * classification, form factor text from WMI codes and SMBIOS values, and device name normalisation
 * and best-match lookup. They also cover VRAM total resolution and LUID extraction from GPU
 * instance names.
 */
using PrivaVex.Core.Smbios;
using PrivaVex.DeviceDetails.Models;
using PrivaVex.DeviceDetails.Parsing;
using Xunit;

namespace PrivaVex.Tests.DeviceDetails;

public sealed class ParsingTests
{
    /// <summary>
    /// Spaced, parenthesised and underscored spellings land in the same category, and blank or null
    /// designations fall back to Other.
    /// </summary>
    [Theory]
    [InlineData("PCIEX16(BRACKET) BOARD", ExpansionSlotCategory.PcieX16)]
    [InlineData("PCIe x16 Slot 1", ExpansionSlotCategory.PcieX16)]
    [InlineData("M.2 (SATA)", ExpansionSlotCategory.M2)]
    [InlineData("CONN_M2", ExpansionSlotCategory.M2)]
    [InlineData("NGFF WLAN", ExpansionSlotCategory.M2)]
    [InlineData("SATA3_1", ExpansionSlotCategory.Sata)]
    [InlineData("SODIMM1/SODIMM2", ExpansionSlotCategory.MemorySlot)]
    [InlineData("DIMM2", ExpansionSlotCategory.MemorySlot)]
    [InlineData("2.5\" Disk Bay", ExpansionSlotCategory.DriveBay)]
    [InlineData("PCIEX1_1", ExpansionSlotCategory.Other)]
    [InlineData(" ", ExpansionSlotCategory.Other)]
    [InlineData(null, ExpansionSlotCategory.Other)]
    public void SlotDesignationClassifier_Classify(string? designation, ExpansionSlotCategory expected) =>
        Assert.Equal(expected, SlotDesignationClassifier.Classify(designation));

    /// <summary>
    /// A WLAN or BT designation marks a wireless M.2 slot; a plain numbered M.2 designation does
    /// not.
    /// </summary>
    [Theory]
    [InlineData("M.2 WLAN", true)]
    [InlineData("M.2 BT", true)]
    [InlineData("M2_1", false)]
    public void SlotDesignationClassifier_LooksLikeWirelessM2(string designation, bool expected) =>
        Assert.Equal(expected, SlotDesignationClassifier.LooksLikeWirelessM2(designation));

    /// <summary>
    /// Codes 8 and 12 map to names, 0 maps to null, and any other code reads "Form factor N".
    /// </summary>
    [Theory]
    [InlineData(8, "DIMM")]
    [InlineData(12, "SODIMM")]
    [InlineData(0, null)]
    [InlineData(9, "Form factor 9")]
    public void MemoryFormFactorParser_FromWmi(int code, string? expected) =>
        Assert.Equal(expected, MemoryFormFactorParser.FromWmi((ushort)code));

    [Theory]
    [InlineData(MemoryFormFactor.FbDimm, "FB-DIMM")]
    [InlineData(MemoryFormFactor.Simm, null)]
    public void MemoryFormFactorParser_FromSmbios(MemoryFormFactor formFactor, string? expected) =>
        Assert.Equal(expected, MemoryFormFactorParser.FromSmbios(formFactor));

    /// <summary>
    /// Normalize lowercases, trims both ends and collapses runs of spaces and tabs to a single
    /// space.
    /// </summary>
    [Fact]
    public void NameMatcher_NormalizesCaseAndWhitespace() =>
        Assert.Equal("nvidia geforce rtx 3060", NameMatcher.Normalize("  NVIDIA   GeForce\tRTX 3060 "));

    /// <summary>
    /// The empty candidate at index 0 is skipped, even though every name contains an empty string.
    /// Index 2 equals the full name once normalised, while index 1 only contains it. A blank name
    /// matches nothing.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 3060", 2)]   // an exact match beats an earlier partial one
    [InlineData("RTX 3060", 1)]                  // else the first candidate containing the name
    [InlineData("Intel(R) UHD Graphics 770 (Display)", 3)] // or contained in it
    [InlineData("Matrox", -1)]
    [InlineData(" ", -1)]
    public void NameMatcher_FindBestIndex(string name, int expected) =>
        Assert.Equal(expected, NameMatcher.FindBestIndex(name, ["", "NVIDIA GeForce RTX 3060 Ti", "nvidia  geforce rtx 3060", "Intel(R) UHD Graphics 770"]));

    /// <summary>
    /// A budget above a static size of 4 294 967 295 wins and is flagged approximate. A budget of 0
    /// yields the static size. Equal values, or a static size of 0, give the budget unflagged, and
    /// no data at all gives null.
    /// </summary>
    [Theory]
    [InlineData(8_589_934_592L, 4_294_967_295L, 8_589_934_592L, true)]
    [InlineData(0L, 6_442_450_944L, 6_442_450_944L, false)]
    [InlineData(8_589_934_592L, 8_589_934_592L, 8_589_934_592L, false)]
    [InlineData(8_589_934_592L, 0L, 8_589_934_592L, false)]
    [InlineData(null, null, null, false)]
    public void VramHeuristics_ResolveTotalAndApproximation(long? budget, long? staticBytes, long? total, bool approximate) =>
        Assert.Equal((total, approximate), (VramHeuristics.ResolveTotal(budget, staticBytes), VramHeuristics.IsApproximate(budget, staticBytes)));

    /// <summary>
    /// The cap check starts at exactly 4 000 000 000 bytes; one byte less, or no value, is not
    /// capped.
    /// </summary>
    [Theory]
    [InlineData(4_294_967_295L, true)]
    [InlineData(4_000_000_000L, true)]
    [InlineData(3_999_999_999L, false)]
    [InlineData(null, false)]
    public void VramHeuristics_IsAdapterRamCapped(long? adapterRam, bool expected) =>
        Assert.Equal(expected, VramHeuristics.IsAdapterRamCapped(adapterRam));

    /// <summary>
    /// 0x0000CB02 is 51970, so the LUID is (1 &lt;&lt; 32) + 51970 = 4 295 019 266. Names without a
    /// luid_ part, and null, return false with 0.
    /// </summary>
    [Theory]
    [InlineData("pid_1234_luid_0x00000001_0x0000CB02_phys_0_eng_0_engtype_3D", true, 4_295_019_266L)]
    [InlineData("pid_1234_luid_0x100000001_0x0000CB02_phys_0", true, 4_295_019_266L)] // each half keeps its low 32 bits
    [InlineData("pid_1234_phys_0_eng_0_engtype_3D", false, 0L)]
    [InlineData(null, false, 0L)]
    public void GpuInstanceNameParser_TryParseLuid(string? instance, bool parsed, long luid)
    {
        Assert.Equal(parsed, GpuInstanceNameParser.TryParseLuid(instance, out long actual));
        Assert.Equal(luid, actual);
    }
}
