using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Enumerates the physical disks visible to the collector: PhysicalDrive
/// indexes up to 31, their capacities and the drive letters mapped to each.
/// Enumeration stops at the first disk that cannot be opened.
/// </summary>
public sealed class DiskEnumerator
{
    /// <summary>Maximum number of PhysicalDrive indexes probed (0-31).</summary>
    public const int MaxDisks = 32;

    // ---- IOCTL constants ----------------------------------------------------
    private const int GeometryBufferSize = 1024;
    /// <summary>
    /// DiskSize comes after the 24-byte DISK_GEOMETRY at the start of DISK_GEOMETRY_EX.
    /// </summary>
    private const int DiskSizeOffset = 24;

    /// <summary>
    /// Lists all physical disks in ascending disk-number order. Drive letters
    /// are attributed to a disk when their device number matches.
    /// </summary>
    public IReadOnlyList<PhysicalDiskRecord> EnumerateDisks()
    {
        // Letters are resolved once, before the scan, and then looked up for each disk number.
        Dictionary<int, List<string>> letters = MapVolumeLetters();
        var disks = new List<PhysicalDiskRecord>();

        for (int number = 0; number < MaxDisks; number++)
        {
            string devicePath = DevicePath(number);
            using SafeFileHandle? handle = NativeMethods.OpenDevice(
                devicePath,
                (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES,
                IoctlCodes.FILE_SHARE_READ | IoctlCodes.FILE_SHARE_WRITE);
            if (handle is null)
            {
                // The first disk that cannot be opened ends the scan.
                break;
            }

            // A disk with no drive letters gets an empty list rather than null.
            List<string> mapped = letters.TryGetValue(number, out List<string>? found)
                ? found
                : new List<string>();

            // The capacity is 0 when the geometry query fails.
            disks.Add(new PhysicalDiskRecord(number, devicePath, ReadCapacity(handle), mapped));
        }

        return disks;
    }

    /// <summary>Builds the PhysicalDriveN device path for a disk number.</summary>
    public static string DevicePath(int diskNumber)
        => @"\\.\PhysicalDrive" + diskNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Resolves the physical disk number behind a device path. Returns
    /// <c>null</c> when the path cannot be opened or the IOCTL fails.
    /// </summary>
    public static int? TryGetDiskNumber(string? devicePath)
    {
        if (string.IsNullOrWhiteSpace(devicePath))
        {
            return null;
        }

        using SafeFileHandle? handle = NativeMethods.OpenDevice(
            devicePath,
            (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES,
            IoctlCodes.FILE_SHARE_READ | IoctlCodes.FILE_SHARE_WRITE);
        if (handle is null)
        {
            return null;
        }

        STORAGE_DEVICE_NUMBER info = default;
        int returned = 0;
        bool ok = NativeMethods.TryDeviceIoControl(
            handle,
            IoctlCodes.IOCTL_STORAGE_GET_DEVICE_NUMBER,
            ref info,
            ref returned);
        return ok ? (int?)info.DeviceNumber : null;
    }

    private static Dictionary<int, List<string>> MapVolumeLetters()
    {
        var map = new Dictionary<int, List<string>>();

        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // Only fixed and removable drives are probed, so network and optical letters never map
            // to a disk.
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            {
                continue;
            }

            // "C:\" becomes "C:", which gives the volume device path "\\.\C:".
            string root = drive.Name.TrimEnd('\\');
            // A letter whose disk number cannot be resolved is left out of the map.
            int? number = TryGetDiskNumber(@"\\.\" + root);
            if (number is not int n)
            {
                continue;
            }

            // A disk holding several volumes collects all of their letters, in the order DriveInfo
            // returns them.
            if (!map.TryGetValue(n, out List<string>? letters))
            {
                letters = new List<string>();
                map[n] = letters;
            }

            letters.Add(root);
        }

        return map;
    }

    private static long ReadCapacity(SafeFileHandle handle)
    {
        byte[] output = new byte[GeometryBufferSize];
        // The output must cover the full 8-byte DiskSize, which ends at byte 32.
        if (!NativeMethods.TryDeviceIoControl(handle, IoctlCodes.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, output, out int returned)
            || returned < DiskSizeOffset + 8)
        {
            return 0;
        }

        return BinaryPrimitives.ReadInt64LittleEndian(output.AsSpan(DiskSizeOffset, 8));
    }
}
