namespace PrivaVex.Core.Native;

/// <summary>
/// SCSI IOCTL codes as the SCSI readers name them; the values come from <see cref="IoctlCodes"/>.
/// </summary>
public static class NativeConstants
{
    /// <summary>IOCTL_SCSI_PASS_THROUGH_DIRECT (0x4D014).</summary>
    public const uint IOCTL_SCSI_PASS_THROUGH_DIRECT = IoctlCodes.IOCTL_SCSI_PASS_THROUGH_DIRECT;

    /// <summary>IOCTL_SCSI_MINIPORT (0x4D008), used for the SCSIDISK SMART request.</summary>
    public const uint IOCTL_SCSI_MINIPORT_SMART = IoctlCodes.IOCTL_SCSI_MINIPORT_SMART;
}
