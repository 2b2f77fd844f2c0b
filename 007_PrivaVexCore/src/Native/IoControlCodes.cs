namespace PrivaVex.Core.Native;

/// <summary>
/// Disk IOCTL codes under the short names the disk layout reader uses; the values come from
/// <see cref="IoctlCodes"/>.
/// </summary>
public static class IoControlCodes
{
    /// <summary>IOCTL_STORAGE_GET_DEVICE_NUMBER (0x2D1080): returns a <see cref="STORAGE_DEVICE_NUMBER"/>.</summary>
    public const uint GetDeviceNumber = IoctlCodes.IOCTL_STORAGE_GET_DEVICE_NUMBER;

    /// <summary>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX (0x700A0): returns DISK_GEOMETRY_EX.</summary>
    public const uint GetDriveGeometryEx = IoctlCodes.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX;

    /// <summary>IOCTL_DISK_GET_DRIVE_LAYOUT_EX (0x70050): returns DRIVE_LAYOUT_INFORMATION_EX.</summary>
    public const uint GetDriveLayoutEx = IoctlCodes.IOCTL_DISK_GET_DRIVE_LAYOUT_EX;
}
