/*
 * Assembles a RAM report from a WMI snapshot, optional SMBIOS tables and a live memory-status
 * probe. Collect builds the module list first and then derives the totals, slot counts, platform
 * maximum and usage from it. Each value prefers WMI and falls back to the other sources.
 * BuildModules turns to SMBIOS devices only when WMI lists no modules, and ResolveSlots and
 * ResolvePlatformMax follow the same WMI-then-SMBIOS order. Any exception during collection
 * becomes an Unavailable result that carries its message.
 */
using PrivaVex.Core.Smbios;
using PrivaVex.DeviceDetails.Parsing;

namespace PrivaVex.DeviceDetails.Collectors;

public sealed class RamCollector
{
    /// <summary>
    /// A 72-bit data width (64 data bits plus 8 check bits) marks a module as ECC; any other known
    /// width marks it non-ECC.
    /// </summary>
    private const int EccDataWidth = 72;

    private readonly WmiSnapshot _wmi;
    private readonly SmbiosInfo? _smbios;

    public RamCollector(WmiSnapshot wmi, SmbiosInfo? smbios)
    {
        // WMI is required. SMBIOS may be null, and every SMBIOS lookup below checks for that.
        _wmi = wmi ?? throw new ArgumentNullException(nameof(wmi));
        _smbios = smbios;
    }

    public Models.RamInfo Collect()
    {
        // One timestamp is taken up front so the result and any Unavailable record share it.
        DateTime collectedAt = DateTime.Now;

        try
        {
            List<Models.RamModule> modules = BuildModules();

            // GlobalMemoryStatusEx is the live source for Used / Available; it never
            // enumerates modules, which is why it is the fallback (and not the module source).
            SystemMemoryStatus? memory = SystemMemoryProbe.TryRead();

            // Unknown capacities count as zero, and the sum is null when there are no modules or
            // it is not positive. For example, 8 GiB + 8 GiB + unknown gives 16 GiB.
            long? moduleSum = modules.Count > 0 ? modules.Sum(m => m.CapacityBytes ?? 0L) is > 0 and var s ? s : null : null;

            // Total prefers WMI's figure, then the probe's total, and uses the module sum only
            // when both are missing.
            long? total = _wmi.TotalPhysicalMemoryBytes
                          ?? (memory is not null ? memory.Value.TotalBytes : moduleSum);

            (int? slotTotal, int? slotFree, bool inconsistent) = ResolveSlots(modules.Count);
            long? platformMax = ResolvePlatformMax();

            long? used = memory is not null ? memory.Value.UsedBytes : null;
            long? available = memory is not null ? memory.Value.AvailableBytes : null;
            double? usedPercent = memory?.UsedPercent;

            if (usedPercent is null && used is not null && total is > 0)
            {
                usedPercent = Math.Clamp(used.Value * 100d / total.Value, 0, 100);
            }

            var info = new Models.RamInfo
            {
                TotalBytes = total,
                AvailableBytes = available,
                UsedBytes = used,
                UsedPercent = usedPercent,
                ModuleSumBytes = moduleSum,
                ModuleCount = modules.Count,
                SlotTotal = slotTotal,
                SlotFree = slotFree,
                SlotDataInconsistent = inconsistent,
                PlatformMaxBytes = platformMax,
                IsEcc = modules.Any(m => m.IsEcc == true),
                Modules = modules,
                CollectedAt = collectedAt
            };

            // When HasAnyValue is false, the filled record is replaced by an Unavailable one that
            // states the reason.
            return info.HasAnyValue
                ? info
                : Models.RamInfo.Unavailable("No memory source (WMI, SMBIOS or GlobalMemoryStatusEx) reported any value.", collectedAt);
        }
        catch (Exception ex)
        {
            return Models.RamInfo.Unavailable("Memory information could not be read: " + ex.Message, collectedAt);
        }
    }

    private List<Models.RamModule> BuildModules()
    {
        var modules = new List<Models.RamModule>();

        foreach (PhysicalMemoryWmiInfo item in _wmi.PhysicalMemory)
        {
            // Zero or missing capacities become null, and a missing form factor is passed to the
            // parser as 0. ECC is known only when WMI reports a data width.
            modules.Add(new Models.RamModule
            {
                CapacityBytes = item.CapacityBytes is > 0 ? item.CapacityBytes : null,
                SpeedMts = item.SpeedMts,
                ConfiguredSpeedMts = item.ConfiguredSpeedMts,
                FormFactor = MemoryFormFactorParser.FromWmi(item.FormFactor ?? 0),
                PartNumber = NullIfBlank(item.PartNumber),
                DeviceLocator = NullIfBlank(item.DeviceLocator),
                IsEcc = item.DataWidth is { } width ? width == EccDataWidth : null
            });
        }

        if (modules.Count > 0)
        {
            return modules;
        }

        // Fallback: SMBIOS Type 17 devices are used when WMI returns nothing.
        IReadOnlyList<MemoryDevice>? smbiosDevices = _smbios?.MemoryDevices;
        if (smbiosDevices is null)
        {
            return modules;
        }

        foreach (MemoryDevice device in smbiosDevices)
        {
            // Devices with an unknown or non-positive size are treated as empty slots and skipped.
            if (device.SizeMb is not { } sizeMb || sizeMb <= 0)
            {
                continue;
            }

            // SMBIOS sizes are in megabytes, so 8192 MB becomes 8,589,934,592 bytes. Non-positive
            // speeds become null, and ECC stays unknown on this path.
            modules.Add(new Models.RamModule
            {
                CapacityBytes = sizeMb * 1024L * 1024L,
                SpeedMts = device.SpeedMts is > 0 ? device.SpeedMts : null,
                ConfiguredSpeedMts = device.ConfiguredSpeedMts is > 0 ? device.ConfiguredSpeedMts : null,
                FormFactor = MemoryFormFactorParser.FromSmbios(device.FormFactor),
                PartNumber = NullIfBlank(device.PartNumber),
                DeviceLocator = NullIfBlank(device.DeviceLocator),
                IsEcc = null
            });
        }

        return modules;
    }

    private (int? Total, int? Free, bool Inconsistent) ResolveSlots(int populated)
    {
        int? total = _wmi.MemoryArrayDeviceCount;

        // The SMBIOS array count is used only when WMI gives no positive slot count and SMBIOS
        // marks its own count as known.
        if (total is null or <= 0 && _smbios is { } smbios)
        {
            PhysicalMemoryArray? array = smbios.MemoryArray;
            if (array is not null && array.IsMemoryDeviceCountKnown && array.MemoryDeviceCount > 0)
            {
                total = array.MemoryDeviceCount;
            }
        }

        bool inconsistent = false;

        if (_smbios is { } s)
        {
            // SMBIOS devices with a positive size count as populated. A mismatch with the module
            // count flags the slot data, but only when some modules were found.
            int smbiosPopulated = s.MemoryDevices.Count(d => d.SizeMb is > 0);
            if (populated > 0 && smbiosPopulated != populated)
            {
                inconsistent = true;
            }
        }

        // Without a positive slot count both figures stay null, though the inconsistency flag is
        // still returned.
        if (total is null or <= 0)
        {
            return (null, null, inconsistent);
        }

        int totalValue = total.Value;

        // For example, 2 reported slots with 4 modules return (4, 0, true), while 4 slots with 2
        // modules return (4, 2, inconsistent).
        if (populated > totalValue)
        {
            // More modules than reported slots: the slot count is unreliable and a negative free count is impossible.
            return (populated, 0, true);
        }

        return (totalValue, totalValue - populated, inconsistent);
    }

    private long? ResolvePlatformMax()
    {
        // Capacities are in kilobytes: 33,554,432 KB becomes 34,359,738,368 bytes (32 GiB).
        if (_wmi.MemoryArrayMaxCapacityKb is { } kb && kb > 0)
        {
            return kb * 1024L;
        }

        PhysicalMemoryArray? array = _smbios?.MemoryArray;
        if (array is not null && array.IsMaxCapacityKnown && array.MaxCapacityKb > 0)
        {
            return array.MaxCapacityKb * 1024L;
        }

        return null;
    }

    /// <summary>
    /// Trims surrounding whitespace and maps null, empty or whitespace-only text to null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
