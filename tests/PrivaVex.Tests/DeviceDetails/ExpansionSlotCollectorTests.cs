/*
 * Drives ExpansionSlotCollector with hand-built SMBIOS slot lists and checks the grouped result.
 * Designations are classified into categories and counted per category, where free means
 * Available, and the groups come out in a fixed category order. Optional NVMe drive and RAM data
 * add cross-check notes. Input with nothing to group yields an unavailable result with a reason.
 */
using PrivaVex.Core.Smbios;
using PrivaVex.DeviceDetails.Collectors;
using PrivaVex.DeviceDetails.Models;
using Xunit;

namespace PrivaVex.Tests.DeviceDetails;

public sealed class ExpansionSlotCollectorTests
{
    [Fact]
    public void Collect_GroupsClassifiedSlotsInTheFixedOrder()
    {
        SmbiosInfo smbios = Slots(
            ("PCIEX16_1", SlotUsage.Available), ("M.2_1", SlotUsage.InUse), ("M2_2", SlotUsage.Available),
            ("SATA3_0", SlotUsage.Unknown), ("DIMM_A1", SlotUsage.InUse), ("SODIMM2", SlotUsage.Available),
            ("PCIEX1_1", SlotUsage.Available));

        // The input starts with PCIe x16, yet the output runs M.2, SATA, memory, PCIe x16.
        // PCIEX1_1 classifies as Other and gets no line. SATA3_0, with Unknown usage, is not
        // counted free.
        ExpansionSlotInfo info = new ExpansionSlotCollector(smbios).Collect();

        Assert.Null(info.UnavailableReason);
        Assert.Equal(
            ["M.2: 1 of 2 free", "SATA: 0 of 1 free", "Memory slots: 1 of 2 free", "PCIe x16: 1 of 1 free"],
            info.GroupLines);
        // The designations of a group are joined with ", " in input order.
        Assert.Equal("DIMM_A1, SODIMM2", info.Find(ExpansionSlotCategory.MemorySlot)?.DesignationText);
        Assert.All(info.Groups, g => Assert.Null(g.Note));
    }

    [Fact]
    public void Collect_CrossChecksNvmeDrivesAndTheRamSection()
    {
        SmbiosInfo smbios = Slots(("M2_1", SlotUsage.InUse), ("M2_2", SlotUsage.Available), ("DIMM_A1", SlotUsage.InUse));
        // Both connection strings that start with NVMe count as NVMe drives.
        StorageDriveInfo[] drives =
        [
            new() { DiskNumber = 0, ConnectionType = "NVMe" },
            new() { DiskNumber = 1, ConnectionType = "NVMe (SCSI)" },
        ];

        ExpansionSlotInfo info = new ExpansionSlotCollector(smbios, drives, new RamInfo { SlotTotal = 2 }).Collect();

        // The note speaks of 1 M.2 slot although two were given, which matches the single slot in
        // use.
        Assert.StartsWith("2 NVMe drive(s) detected but only 1 M.2 slot(s)", info.Find(ExpansionSlotCategory.M2)?.Note);
        Assert.Equal("Firmware reports 1 memory socket(s) here and 2 in the RAM section.",
            info.Find(ExpansionSlotCategory.MemorySlot)?.Note);
    }

    [Theory]
    [InlineData(new string[0], "Firmware did not expose any SMBIOS Type 9 system slots.")]
    [InlineData(new[] { "PCIEX1_1", "" }, "SMBIOS Type 9 slots are present but none matches")]
    public void Collect_NothingToGroup_IsUnavailable(string[] designations, string reason)
    {
        // The empty designation classifies as Other, like PCIEX1_1, so slots exist but none falls
        // into a group.
        SmbiosInfo smbios = Slots(designations.Select(d => (d, SlotUsage.Available)).ToArray());

        ExpansionSlotInfo info = new ExpansionSlotCollector(smbios).Collect();

        Assert.False(info.HasData);
        Assert.StartsWith(reason, info.UnavailableReason);
    }

    private static SmbiosInfo Slots(params (string Designation, SlotUsage Usage)[] slots) => new()
    {
        Slots = slots.Select(s => new SystemSlot { SlotDesignation = s.Designation, CurrentUsage = s.Usage }).ToList(),
    };
}
