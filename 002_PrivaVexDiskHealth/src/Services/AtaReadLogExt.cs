using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Reading an ATA log page (READ LOG EXT) through the storage-class ATA
/// pass-through, with the matching 16-byte SAT CDB layout. Addresses are
/// provided for the SMART error log (0x01) and the NCQ error log (0x10).
/// </summary>
public static class AtaReadLogExt
{
    public const byte SmartErrorLog = 0x01;
    public const byte NcqErrorLog = 0x10;

    private const ushort AtaFlagsDrdyRequired = 0x0001;
    private const ushort AtaFlagsDataIn = 0x0002;
    private const ushort AtaFlags48Bit = 0x0008;

    private const uint TimeoutSeconds = 10;

    /// <summary>
    /// Splits logAddress across the two task files. Bits 0–7 and 16–23 go in the current one, bits
    /// 8–15 and 24–31 in the previous one. For 0x10 the current file gets 0x10 and 0, and the
    /// previous file two zeros.
    /// </summary>
    public static (AtaTaskFile Current, AtaTaskFile Previous) BuildTaskFiles(
        uint logAddress,
        byte sectorCount,
        byte driveHead = AtaTaskFile.DriveHeadLba)
    {
        var current = new AtaTaskFile(
            AtaTaskFile.CommandReadLogExt,
            (byte)(logAddress & 0xFF),
            sectorCount,
            (byte)((logAddress >> 16) & 0xFF),
            0,
            0,
            driveHead);
        var previous = new AtaTaskFile(
            0x00,
            (byte)((logAddress >> 8) & 0xFF),
            0,
            (byte)(logAddress >> 24 & 0xFF),
            0,
            0,
            driveHead);
        return (current, previous);
    }

    /// <summary>
    /// Builds the 16-byte SAT ATA PASS-THROUGH CDB for the same READ LOG EXT.
    /// </summary>
    public static byte[] BuildSatCdb(uint logAddress, byte sectorCount, byte driveHead = AtaTaskFile.DriveHeadLba)
    {
        // Uses the same task files as Send, so the CDB and the pass-through path address the same
        // log.
        var (current, previous) = BuildTaskFiles(logAddress, sectorCount, driveHead);
        return new byte[]
        {
            0x85,
            0x08,
            0x0E,
            previous.Feature,
            current.Feature,
            previous.SectorCount,
            current.SectorCount,
            previous.SectorNumber,
            current.SectorNumber,
            previous.CylinderLow,
            current.CylinderLow,
            previous.CylinderHigh,
            current.CylinderHigh,
            current.DriveHead,
            current.Command,
            0,
        };
    }

    /// <summary>
    /// Sends a DRDY-required, 48-bit data-in READ LOG EXT and returns the
    /// log data (512 bytes per sector), or <c>null</c> when the device refuses.
    /// No failure is cached: a device that refuses error-log access on one
    /// refresh is asked again on the next.
    /// </summary>
    public static byte[]? Send(SafeFileHandle handle, uint logAddress, byte sectorCount)
    {
        const uint ataFlags = AtaFlagsDataIn | AtaFlags48Bit | AtaFlagsDrdyRequired;
        (AtaTaskFile current, AtaTaskFile previous) =
            BuildTaskFiles(logAddress, sectorCount);

        int headerLength = Marshal.SizeOf<ATA_PASS_THROUGH_EX>();
        // One sector is 512 bytes, so sectorCount 2 gives 1024 data bytes after the header. A
        // sectorCount of 0 gives an empty result on success.
        int dataLength = 512 * sectorCount;
        int total = headerLength + dataLength;

        var buffer = new byte[total];
        var header = new ATA_PASS_THROUGH_EX
        {
            Length = (ushort)headerLength,
            AtaFlags = (ushort)ataFlags,
            DataTransferLength = (uint)dataLength,
            TimeOutValue = TimeoutSeconds,
            DataBufferOffset = headerLength,
            PreviousTaskFile = ToNative(previous),
            CurrentTaskFile = ToNative(current),
        };
        // The data area starts right after the header, matching DataBufferOffset, so the request
        // buffer is header plus data.
        MemoryMarshal.Write(buffer, in header);

        var output = new byte[total];
        if (!NativeMethods.TryDeviceIoControl(handle, NativeMethods.IOCTL_ATA_PASS_THROUGH, buffer, output, out _))
        {
            return null;
        }

        // Only the data bytes after the header are returned.
        return output[headerLength..total];
    }

    private static ATA_TASK_FILE ToNative(AtaTaskFile task)
    {
        return new ATA_TASK_FILE
        {
            Features = task.Feature,
            SectorCount = task.SectorCount,
            SectorNumber = task.SectorNumber,
            CylinderLow = task.CylinderLow,
            CylinderHigh = task.CylinderHigh,
            DriveHead = task.DriveHead,
            Command = task.Command,
        };
    }
}
