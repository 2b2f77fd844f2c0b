/*
 * Builds one storage record per physical disk by combining SmartService disk data with volume
 * free-space figures and WMI interface types. CollectAsync enumerates the disks, reads the volume
 * and interface maps once, and passes them to Build for each disk. Build sums the disk's volumes
 * and calls ResolveConnection to label its connection. An enumeration failure yields a single
 * Unavailable entry, and a failure on one disk yields an Unavailable entry for that disk alone.
 * Cancellation is rethrown rather than converted into a record.
 */
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Services;

namespace PrivaVex.DeviceDetails.Collectors;

public sealed class StorageCollector
{
    private readonly SmartService _smartService;

    public StorageCollector(SmartService? smartService = null)
    {
        // Callers may supply a SmartService; otherwise a new one is created.
        _smartService = smartService ?? new SmartService();
    }

    public async Task<IReadOnlyList<Models.StorageDriveInfo>> CollectAsync(CancellationToken ct = default)
    {
        DateTime collectedAt = DateTime.Now;

        IReadOnlyList<DiskInfo> disks;
        try
        {
            disks = await _smartService.GetDisksAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failed enumeration still returns a list, holding one placeholder record with disk
            // number -1 and the error message.
            return
            [
                Models.StorageDriveInfo.Unavailable(-1, "Physical disks could not be enumerated: " + ex.Message, collectedAt)
            ];
        }

        if (disks.Count == 0)
        {
            // With no disks, the volume and WMI probes never run.
            return Array.Empty<Models.StorageDriveInfo>();
        }

        IReadOnlyDictionary<string, VolumeUsage> volumes = VolumeUsageProbe.Read();
        // These lookups run outside any try here, so an exception type that ResolveInterfaceTypes
        // does not catch propagates out of CollectAsync.
        IReadOnlyDictionary<int, string?> interfaces = ResolveInterfaceTypes();

        var drives = new List<Models.StorageDriveInfo>(disks.Count);

        foreach (DiskInfo disk in disks)
        {
            // Cancellation is checked between disks, outside the per-disk try, so it is never
            // turned into an Unavailable record.
            ct.ThrowIfCancellationRequested();

            try
            {
                drives.Add(Build(disk, volumes, interfaces, collectedAt));
            }
            catch (Exception ex)
            {
                drives.Add(Models.StorageDriveInfo.Unavailable(
                    disk.DiskNumber,
                    "Drive information could not be read: " + ex.Message,
                    collectedAt));
            }
        }

        return drives;
    }

    private static Models.StorageDriveInfo Build(
        DiskInfo disk,
        IReadOnlyDictionary<string, VolumeUsage> volumes,
        IReadOnlyDictionary<int, string?> interfaces,
        DateTime collectedAt)
    {
        // A partitioned drive can expose several volumes; sum only the volumes that
        // actually belong to this disk and report nothing when none of them resolve.
        long used = 0;
        long free = 0;
        bool hasUsage = false;

        foreach (string letter in disk.VolumeLetters)
        {
            if (volumes.TryGetValue(letter, out VolumeUsage usage))
            {
                // Used and free are each floored at zero, and letters missing from the map are
                // skipped. Example: C: at 500 GB with 200 GB free plus D: at 100 GB entirely free
                // gives used 300 GB, free 300 GB, 50%.
                used += Math.Max(usage.TotalBytes - usage.FreeBytes, 0);
                free += Math.Max(usage.FreeBytes, 0);
                hasUsage = true;
            }
        }

        long denominator = used + free;
        // If volumes resolved but total zero bytes, used and available are reported as 0 and the
        // percentage is null.
        double? usedPercent = hasUsage && denominator > 0
            ? Math.Clamp(used * 100d / denominator, 0, 100)
            : null;

        return new Models.StorageDriveInfo
        {
            DiskNumber = disk.DiskNumber,
            Model = NullIfBlank(disk.Model),
            CapacityBytes = disk.CapacityBytes > 0 ? disk.CapacityBytes : null,
            UsedBytes = hasUsage ? used : null,
            AvailableBytes = hasUsage ? free : null,
            UsedPercent = usedPercent,
            MediaType = disk.MediaType,
            ConnectionType = ResolveConnection(disk, interfaces),
            Health = disk.Health,
            HealthScore = disk.HealthScore,
            LifespanPercent = disk.LifespanPercent,
            Rpm = disk.Rpm,
            TemperatureCelsius = disk.TemperatureCelsius,
            PowerOnHours = disk.PowerOnHours,
            VolumeLetters = disk.VolumeLetters,
            UsageUnavailableReason = hasUsage ? null : "No mounted volume reported free space for this drive.",
            HealthUnavailableReason = disk.HasUnavailableReason ? disk.UnavailableReason : null,
            CollectedAt = collectedAt
        };
    }

    private static string? ResolveConnection(DiskInfo disk, IReadOnlyDictionary<int, string?> interfaces)
    {
        // The bus type gives the family; the WMI InterfaceType is appended when present.
        string? family = disk.BusType switch
        {
            STORAGE_BUS_TYPE.BusTypeNvme => "NVMe",
            STORAGE_BUS_TYPE.BusTypeSata => "SATA",
            STORAGE_BUS_TYPE.BusTypeAta => "ATA",
            STORAGE_BUS_TYPE.BusTypeAtapi => "ATAPI",
            STORAGE_BUS_TYPE.BusTypeUsb => "USB",
            STORAGE_BUS_TYPE.BusTypeSas => "SAS",
            STORAGE_BUS_TYPE.BusTypeRAID => "RAID",
            STORAGE_BUS_TYPE.BusTypeVirtual or STORAGE_BUS_TYPE.BusTypeFileBackedVirtual => "Virtual",
            _ => null
        };

        // An NVMe bus with WMI "SCSI" gives "NVMe (SCSI)", and an unmapped bus with "IDE" gives
        // "IDE". Without a WMI entry the family alone is returned, which may be null.
        if (interfaces.TryGetValue(disk.DiskNumber, out string? wmiInterface) &&
            !string.IsNullOrWhiteSpace(wmiInterface))
        {
            string interfaceType = wmiInterface.Trim();
            return family is null ? interfaceType : family + " (" + interfaceType + ")";
        }

        return family;
    }

    private static IReadOnlyDictionary<int, string?> ResolveInterfaceTypes()
    {
        var map = new Dictionary<int, string?>();

        try
        {
            // Keys are the disk numbers that ResolveConnection looks up. If one of the caught
            // exceptions is thrown partway through, the entries already added are kept.
            foreach (KeyValuePair<int, Win32DiskDriveInfo> pair in IdentityReader.QueryWin32DiskDrives())
            {
                map[pair.Key] = pair.Value.InterfaceType;
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
            or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // The WMI interface type is a refinement; the bus type alone is still reported.
        }

        return map;
    }

    /// <summary>
    /// Trims surrounding whitespace and maps null, empty or whitespace-only text to null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
