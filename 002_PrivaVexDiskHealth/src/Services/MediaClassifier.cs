using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// SSD/HDD classification from
/// <c>root\Microsoft\Windows\Storage MSFT_PhysicalDisk</c> (MediaType
/// 0=Unspecified, 3=HDD, 4=SSD, 5=SCM). The <c>\\.\PhysicalDriveN</c>
/// integer doubles as the WMI <c>DeviceId</c>.
/// A WMI failure or an unmapped value degrades to
/// <see cref="DiskMediaType.Unknown"/> rather than failing the scan.
/// </summary>
public sealed class MediaClassifier
{
    /// <summary>
    /// MSFT_PhysicalDisk MediaType codes. Only these two map to a known type.
    /// </summary>
    private const ushort MediaTypeHdd = 3;
    private const ushort MediaTypeSsd = 4;

    public IReadOnlyDictionary<int, DiskMediaType> ClassifyAll()
    {
        // Declared before the try so a failure part-way returns the disks already classified.
        var result = new Dictionary<int, DiskMediaType>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk");
            using ManagementObjectCollection disks = searcher.Get();

            foreach (ManagementObject disk in disks)
            {
                using (disk)
                {
                    object? deviceId = disk["DeviceId"];
                    object? mediaType = disk["MediaType"];
                    // Both values are required. A missing one skips the disk, which then reads as
                    // Unknown to callers.
                    if (deviceId is null || mediaType is null)
                    {
                        continue;
                    }

                    // DeviceId goes through a string, so both string and numeric WMI values parse.
                    // A non-numeric id skips only that disk.
                    if (!int.TryParse(System.Convert.ToString(deviceId, CultureInfo.InvariantCulture),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int deviceIndex))
                    {
                        continue;
                    }

                    // A MediaType outside 0..65535 throws OverflowException, which is caught below
                    // and ends the loop with partial results. A duplicate DeviceId keeps the last
                    // value.
                    result[deviceIndex] = MapMediaType(System.Convert.ToUInt16(mediaType, CultureInfo.InvariantCulture));
                }
            }
        }
        catch (Exception ex) when (
            ex is ManagementException or UnauthorizedAccessException or COMException or InvalidCastException
                or FormatException or OverflowException or PlatformNotSupportedException)
        {
            // WinMgmt/MSFT_PhysicalDisk unavailable: return what was collected
            // so far (possibly empty), every disk falling back to Unknown.
        }

        return result;
    }

    /// <summary>
    /// Only 3 and 4 are recognised. 0, 5 and any other value give Unknown.
    /// </summary>
    public static DiskMediaType MapMediaType(ushort mediaType) => mediaType switch
    {
        MediaTypeHdd => DiskMediaType.Hdd,
        MediaTypeSsd => DiskMediaType.Ssd,
        // Unspecified (0), SCM (5), and any future value.
        _ => DiskMediaType.Unknown,
    };
}
