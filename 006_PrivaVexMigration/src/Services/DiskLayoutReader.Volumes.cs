using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// The volume half of <see cref="DiskLayoutReader"/>: every mounted volume of the computer with
/// its disk and partition number, drive letter, file system and sizes.
/// </summary>
public sealed partial class DiskLayoutReader
{
    /// <summary>FILE_DEVICE_DISK: the device type a partition volume reports.</summary>
    private const uint FileDeviceDisk = 0x07;

    /// <summary>ERROR_MORE_DATA: the mount-point buffer was too small.</summary>
    private const int ErrorMoreData = 234;

    /// <summary>
    /// Lists the volumes (<c>FindFirstVolumeW</c>/<c>FindNextVolumeW</c>) that sit on one
    /// partition of a disk (<c>IOCTL_STORAGE_GET_DEVICE_NUMBER</c>); volumes of other device
    /// types, such as optical drives, are left out.
    /// </summary>
    /// <returns>The volumes in enumeration order; empty when none can be read.</returns>
    private static List<VolumeInfo> ReadAllVolumes()
    {
        var volumes = new List<VolumeInfo>();
        var name = new StringBuilder(260);
        using SafeFindVolumeHandle find = FindFirstVolumeW(name, name.Capacity);
        if (find.IsInvalid) return volumes;

        do
        {
            // The GUID path ends with a backslash; without it the path opens the volume device.
            string guidRoot = name.ToString();
            string devicePath = guidRoot.TrimEnd('\\');
            using SafeFileHandle? handle = NativeMethods.OpenDevice(
                devicePath, (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
            if (handle is null
                || !NativeMethods.TryDeviceIoControl(handle, IoControlCodes.GetDeviceNumber, out STORAGE_DEVICE_NUMBER number)
                || number.DeviceType != FileDeviceDisk)
            {
                continue;
            }

            string? letterRoot = ReadMountPoints(guidRoot).FirstOrDefault(p => p.Length == 3 && p[1] == ':');
            string root = letterRoot ?? guidRoot;
            var label = new StringBuilder(261);
            var fileSystem = new StringBuilder(261);
            if (!GetVolumeInformationW(root, label, label.Capacity, out _, out _, out _, fileSystem, fileSystem.Capacity))
            {
                // An unformatted (RAW) volume has no label or file system.
                label.Clear();
                fileSystem.Clear();
            }

            if (!GetDiskFreeSpaceExW(root, out _, out ulong totalBytes, out ulong freeBytes))
            {
                totalBytes = 0;
                freeBytes = 0;
            }

            volumes.Add(new VolumeInfo
            {
                Path = devicePath,
                Letter = letterRoot is null ? string.Empty : letterRoot[..2].ToUpperInvariant(),
                Label = label.ToString(),
                FileSystem = fileSystem.ToString(),
                SizeBytes = (long)totalBytes,
                FreeBytes = (long)freeBytes,
                DiskNumber = (int)number.DeviceNumber,
                PartitionIndex = (int)number.PartitionNumber,
                RootPath = root,
                ContainsWindows = ContainsWindowsInstall(root),
            });
        }
        while (FindNextVolumeW(find, name, name.Capacity));

        return volumes;
    }

    /// <summary>Reads the mount points (drive roots and folders) of a volume GUID path.</summary>
    private static List<string> ReadMountPoints(string guidRoot)
    {
        char[] buffer = new char[1024];
        if (!GetVolumePathNamesForVolumeNameW(guidRoot, buffer, buffer.Length, out int length))
        {
            if (Marshal.GetLastWin32Error() != ErrorMoreData) return [];
            buffer = new char[length];
            if (!GetVolumePathNamesForVolumeNameW(guidRoot, buffer, buffer.Length, out length)) return [];
        }

        // A list of NUL-terminated strings ended by an empty one.
        return new string(buffer, 0, Math.Min(length, buffer.Length))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFindVolumeHandle FindFirstVolumeW(StringBuilder volumeName, int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindNextVolumeW(SafeFindVolumeHandle findVolume, StringBuilder volumeName, int bufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindVolumeClose(IntPtr findVolume);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumePathNamesForVolumeNameW(
        string volumeName, [Out] char[] volumePathNames, int bufferLength, out int returnLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformationW(
        string rootPathName, StringBuilder volumeName, int volumeNameSize, out uint serialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, int fileSystemNameSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceExW(
        string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

    /// <summary>A <c>FindFirstVolumeW</c> search handle, closed with <c>FindVolumeClose</c>.</summary>
    private sealed class SafeFindVolumeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeFindVolumeHandle()
            : base(true)
        {
        }

        protected override bool ReleaseHandle() => FindVolumeClose(handle);
    }
}
