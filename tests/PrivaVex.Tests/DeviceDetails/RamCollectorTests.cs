/*
 * Tests RamCollector, which merges WMI memory data with SMBIOS. With no WMI modules it builds
 * modules from SMBIOS memory devices. With WMI modules it prefers them and flags slot counts that
 * disagree with the firmware. Results cover per-module fields, sums, slot totals and free counts,
 * and the platform maximum.
 */
using PrivaVex.Core.Smbios;
using PrivaVex.DeviceDetails.Collectors;
using PrivaVex.DeviceDetails.Models;
using Xunit;

namespace PrivaVex.Tests.DeviceDetails;

public sealed class RamCollectorTests
{
    private const long Gib = 1024L * 1024 * 1024;

    [Fact]
    public void Collect_WithoutWmiModules_FallsBackToSmbiosMemoryDevices()
    {
        var smbios = new SmbiosInfo
        {
            MemoryDevices =
            [
                new MemoryDevice { SizeMb = 8192, DeviceLocator = " DIMM A ", PartNumber = "KF432", SpeedMts = 3200, ConfiguredSpeedMts = 2933, FormFactor = MemoryFormFactor.Sodimm },
                new MemoryDevice { SizeMb = 0, DeviceLocator = "DIMM B", FormFactor = MemoryFormFactor.Sodimm },
            ],
            MemoryArray = new PhysicalMemoryArray { MaxCapacityKb = 64 * 1024 * 1024, MemoryDeviceCount = 2 },
        };

        // The empty WmiSnapshot forces the SMBIOS path. The 0 MiB device becomes no module but
        // still counts as a slot, so one of two slots is free.
        RamInfo ram = new RamCollector(new WmiSnapshot(), smbios).Collect();

        RamModule module = Assert.Single(ram.Modules);
        // 8192 MiB becomes 8 GiB, the locator is trimmed, Sodimm is shown as SODIMM, and ECC is
        // left null on this path.
        Assert.Equal((8 * Gib, "DIMM A", "SODIMM", 3200, 2933, (bool?)null),
            (module.CapacityBytes, module.DeviceLocator, module.FormFactor, module.SpeedMts, module.ConfiguredSpeedMts, module.IsEcc));
        Assert.Equal((8 * Gib, 1, 2, 1, false), (ram.ModuleSumBytes, ram.ModuleCount, ram.SlotTotal, ram.SlotFree, ram.SlotDataInconsistent));
        // 64 * 1024 * 1024 KiB is 64 GiB.
        Assert.Equal(64 * Gib, ram.PlatformMaxBytes);
    }

    [Fact]
    public void Collect_MoreWmiModulesThanSlots_ReportsNoFreeSlotAndFlagsTheMismatch()
    {
        var wmi = new WmiSnapshot
        {
            MemoryArrayMaxCapacityKb = 32 * 1024 * 1024,
            PhysicalMemory =
            [
                new PhysicalMemoryWmiInfo(16 * Gib, 4800, 4800, 8, "M1", "DIMM 0", 72),
                new PhysicalMemoryWmiInfo(16 * Gib, 4800, 4800, 8, "M2", "DIMM 1", 72),
            ],
        };
        var smbios = new SmbiosInfo
        {
            MemoryDevices = [new MemoryDevice { SizeMb = 16384 }],
            MemoryArray = new PhysicalMemoryArray { MaxCapacityKb = 0x80000000u, MemoryDeviceCount = 1 },
        };

        // Two WMI modules meet one SMBIOS device and a device count of 1. The slot total rises to
        // the module count, which leaves 0 free and sets SlotDataInconsistent.
        RamInfo ram = new RamCollector(wmi, smbios).Collect();

        // WMI form factor code 8 is shown as DIMM, as in MemoryFormFactorParser.FromWmi.
        Assert.Equal(["DIMM", "DIMM"], ram.Modules.Select(m => m.FormFactor));
        Assert.Equal((2, 0, true, true), (ram.SlotTotal, ram.SlotFree, ram.SlotDataInconsistent, ram.IsEcc));
        // The WMI maximum of 32 GiB is used, not the 0x80000000 value in the SMBIOS array.
        Assert.Equal(32 * Gib, ram.PlatformMaxBytes);
    }
}
