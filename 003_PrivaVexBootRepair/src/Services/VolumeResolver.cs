using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Maps a volume reference, as bcdedit prints it (<c>partition=C:</c>,
/// <c>partition=\Device\HarddiskVolume1</c>) or as a bare drive (<c>C:</c>), to the number of
/// the physical disk that holds it.
/// </summary>
public sealed class VolumeResolver
{
    private const string PartitionPrefix = "partition=";

    /// <summary>
    /// Returns the disk number behind <paramref name="device"/>, or null when the reference names
    /// no local volume (<c>boot</c>, <c>locate</c>, <c>ramdisk=</c>, <c>unknown</c>) or the
    /// volume cannot be queried.
    /// </summary>
    public int? ResolveDeviceReferenceToDiskNumber(string device)
    {
        string value = device.Trim();
        if (value.StartsWith(PartitionPrefix, StringComparison.OrdinalIgnoreCase))
        {
            value = value[PartitionPrefix.Length..].Trim();
        }

        string? path = value.Length == 2 && char.IsAsciiLetter(value[0]) && value[1] == ':'
            ? @"\\.\" + value
            : value.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase) ? @"\\?\GLOBALROOT" + value : null;
        if (path is null)
        {
            return null;
        }

        using SafeFileHandle? handle = NativeMethods.OpenDevice(path, 0, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        if (handle is null)
        {
            return null;
        }

        // A volume that spans disks (dynamic disks) has no single device number and fails here.
        return NativeMethods.TryDeviceIoControl(handle, IoctlCodes.IOCTL_STORAGE_GET_DEVICE_NUMBER, out STORAGE_DEVICE_NUMBER number)
            ? (int)number.DeviceNumber
            : null;
    }
}
