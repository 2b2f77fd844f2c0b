using System.Text.RegularExpressions;
using PrivaVex.DeviceDetails.Models;

namespace PrivaVex.DeviceDetails.Parsing;

/// <summary>
/// Classifies an SMBIOS slot designation string into an <see cref="ExpansionSlotCategory"/>
/// for the Expansion Opportunities card. Pure string parsing, so the decision logic can
/// be unit tested without a Table 9 buffer.
/// </summary>
/// <remarks>
/// Designations vary across OEM firmware, so this is a best-effort heuristic that goes
/// in order: x16 PCIe (a GPU-capable slot), then M.2, then SATA, then memory slots,
/// then DriveBay, with <see cref="ExpansionSlotCategory.Other"/>
/// as the fallback when nothing matches.
/// </remarks>
public static partial class SlotDesignationClassifier
{
    /// <summary>Matches the x16 marker. Checked first so e.g. "PCIEX16(BRACKET) BOARD"
    /// classifies as PCIe x16.</summary>
    [GeneratedRegex(@"PCIEX16|PCIe\s*x16", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PcieX16Pattern();

    /// <summary>Matches the M.2 / NGFF form factor abbreviation. Checked before SATA
    /// because some OEMs advertise M.2 slots that also appear as "M.2 (SATA)".</summary>
    [GeneratedRegex(@"(?<![A-Z])M\.?2|NGFF", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex M2Pattern();

    /// <summary>Matches the SATA abbreviation.</summary>
    [GeneratedRegex(@"SATA", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SataPattern();

    /// <summary>Matches the drive-bay wording used by 2.5" / 3.5" HDD bays across OEM
    /// firmware ("BAY2", "HDD1", "2.5" Disk Bay").</summary>
    [GeneratedRegex(@"BAY|HDD|2\.5|3\.5", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DriveBayPattern();

    /// <summary>Matches the SODIMM/DIMM wording used by RAM-slot designations
    /// (e.g. "SODIMM1/SODIMM2", "DIMM_A1").</summary>
    [GeneratedRegex(@"SODIMM|DIMM", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MemoryPattern();

    /// <summary>Matches wireless-networking markers (WLAN, WIFI, WIRELESS, WWAN, BT)
    /// in a slot designation.</summary>
    [GeneratedRegex(@"WLAN|WIFI|WIRELESS|WWAN|\bBT\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WirelessPattern();

    /// <summary>
    /// Classifies <paramref name="designation"/>; returns <see cref="ExpansionSlotCategory.Other"/>
    /// for null/whitespace input or anything else that does not match a known form factor.
    /// </summary>
    public static ExpansionSlotCategory Classify(string? designation)
    {
        // Null or blank input gets the same result as an unmatched label.
        if (string.IsNullOrWhiteSpace(designation))
        {
            return ExpansionSlotCategory.Other;
        }

        // The checks run in a fixed order and the first match wins. A label matching several
        // patterns takes the earliest category, e.g. "M.2 (SATA)" is M2 because M2 is tested
        // before SATA. Reordering these checks changes results.
        if (PcieX16Pattern().IsMatch(designation))
        {
            return ExpansionSlotCategory.PcieX16;
        }

        if (M2Pattern().IsMatch(designation))
        {
            return ExpansionSlotCategory.M2;
        }

        if (SataPattern().IsMatch(designation))
        {
            return ExpansionSlotCategory.Sata;
        }

        if (MemoryPattern().IsMatch(designation))
        {
            return ExpansionSlotCategory.MemorySlot;
        }

        // This pattern is broad: any "BAY", "HDD", "2.5" or "3.5" substring counts, so it runs
        // last among the categories.
        if (DriveBayPattern().IsMatch(designation))
        {
            return ExpansionSlotCategory.DriveBay;
        }

        return ExpansionSlotCategory.Other;
    }

    /// <summary>Reports whether <paramref name="designation"/> carries a wireless-networking
    /// marker (see <c>WirelessPattern</c>), i.e. looks like a wireless card's own slot
    /// rather than a drive slot.</summary>
    public static bool LooksLikeWirelessM2(string? designation) =>
        !string.IsNullOrWhiteSpace(designation) && WirelessPattern().IsMatch(designation);
}
