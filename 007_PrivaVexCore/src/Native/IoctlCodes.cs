namespace PrivaVex.Core.Native;

/// <summary>
/// DeviceIoControl codes (winioctl.h / ntddscsi.h values, built as
/// <c>CTL_CODE(DeviceType, Function, Method, Access)</c>). The other holders
/// (<see cref="NativeMethods"/>, <see cref="NativeConstants"/>, <see cref="IoControlCodes"/>)
/// take their values from here.
/// </summary>
public static class IoctlCodes
{
    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY: CTL_CODE(IOCTL_STORAGE_BASE, 0x0500, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
    public const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;

    /// <summary>IOCTL_STORAGE_GET_DEVICE_NUMBER: CTL_CODE(IOCTL_STORAGE_BASE, 0x0420, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
    public const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;

    /// <summary>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX: CTL_CODE(IOCTL_DISK_BASE, 0x0028, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
    public const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;

    /// <summary>IOCTL_DISK_GET_DRIVE_LAYOUT_EX: CTL_CODE(IOCTL_DISK_BASE, 0x0014, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
    public const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;

    /// <summary>IOCTL_SCSI_PASS_THROUGH: CTL_CODE(IOCTL_SCSI_BASE, 0x0401, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS).</summary>
    public const uint IOCTL_SCSI_PASS_THROUGH = 0x0004D004;

    /// <summary>IOCTL_SCSI_PASS_THROUGH_DIRECT: CTL_CODE(IOCTL_SCSI_BASE, 0x0405, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS).</summary>
    public const uint IOCTL_SCSI_PASS_THROUGH_DIRECT = 0x0004D014;

    /// <summary>
    /// IOCTL_SCSI_MINIPORT: CTL_CODE(IOCTL_SCSI_BASE, 0x0402, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS),
    /// the code that carries an SRB_IO_CONTROL ("SCSIDISK") SMART request to the miniport.
    /// </summary>
    public const uint IOCTL_SCSI_MINIPORT_SMART = 0x0004D008;

    /// <summary>IOCTL_ATA_PASS_THROUGH: CTL_CODE(IOCTL_SCSI_BASE, 0x040B, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS).</summary>
    public const uint IOCTL_ATA_PASS_THROUGH = 0x0004D02C;

    /// <summary>FSCTL_GET_NTFS_VOLUME_DATA: CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 25, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
    public const uint FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;

    /// <summary>FSCTL_GET_VOLUME_BITMAP: CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 27, METHOD_NEITHER, FILE_ANY_ACCESS).</summary>
    public const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;

    /// <summary>FILE_SHARE_READ, for callers that open a device next to these codes.</summary>
    public const uint FILE_SHARE_READ = NativeMethods.FILE_SHARE_READ;

    /// <summary>FILE_SHARE_WRITE, for callers that open a device next to these codes.</summary>
    public const uint FILE_SHARE_WRITE = NativeMethods.FILE_SHARE_WRITE;
}
