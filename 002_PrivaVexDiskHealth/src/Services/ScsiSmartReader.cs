/*
 * Queries a disk for health data over two Windows ioctl paths: SCSI LOG SENSE through a direct
 * pass-through request, and an ATA SMART command sent through the SCSI miniport. Read opens one
 * read/write handle and passes it to three queries in turn: temperature page, informational
 * exceptions page, then miniport SMART attributes. Each query turns any ioctl or status failure
 * into null or an empty list instead of throwing. The result is marked unavailable only when all
 * three come back empty.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;

namespace PrivaVex.DiskHealth.Services;

/// <summary>Reads SCSI/SAS health pages from a device handle.</summary>
public sealed class ScsiSmartReader
{
    private const byte LogSenseOpcode = 0x4D;
    private const byte LogSensePageControlCurrent = 0x40;
    /// <summary>
    /// Fits in the single low byte of the CDB allocation length, so the high byte stays zero.
    /// </summary>
    private const int LogSenseAllocationLength = 252;
    private const int SenseLength = 32;
    private const uint TimeoutSeconds = 10;
    /// <summary>
    /// Matches the header layout written by WriteSrbHeader, whose fields cover bytes 0 to 27.
    /// </summary>
    private const int MiniportHeaderSize = 28;
    private const int MiniportInputHeaderSize = 32;
    /// <summary>
    /// The output data block begins at this offset, with a status byte at offset 4 before it.
    /// </summary>
    private const int MiniportOutputHeaderSize = 16;
    private const int MiniportDataSize = 512;
    private const byte AdditionalSenseFailurePrediction = 0x5D;

    /// <summary>Runs LOG SENSE and the SCSIDISK miniport SMART path.</summary>
    public ScsiSmartResult Read(string devicePath)
    {
        using SafeFileHandle? handle = NativeMethods.OpenDevice(
            devicePath,
            NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);

        if (handle is null)
        {
            return ScsiSmartResult.Unavailable("The device could not be opened for SCSI queries (administrator rights are required).");
        }

        var temperature = ReadLogPageTemperature(handle);
        var informational = ReadInformationalExceptions(handle);
        var attributes = ReadMiniportSmartAttributes(handle);
        // Any one source succeeding is enough, so a result can be available while some fields are
        // null or the attribute list is empty.
        if (temperature is null && informational is null && attributes.Count == 0)
        {
            return ScsiSmartResult.Unavailable("SCSI LOG SENSE and the SCSIDISK miniport SMART path both failed for this device.");
        }

        // When the informational page failed, null compared with the constant is false, so failure
        // prediction reads false and both sense codes are null.
        return ScsiSmartResult.FromData(new ScsiSmartData(
            true,
            temperature,
            informational?.AdditionalSenseCode == AdditionalSenseFailurePrediction,
            informational?.AdditionalSenseCode,
            informational?.AdditionalSenseCodeQualifier,
            attributes));
    }

    private static double? ReadLogPageTemperature(SafeFileHandle handle)
    {
        var page = SendLogSense(handle, ScsiLogSenseParser.TemperaturePage);
        return page is null ? null : ScsiLogSenseParser.ParseTemperatureCelsius(page);
    }

    private static (byte? AdditionalSenseCode, byte? AdditionalSenseCodeQualifier)? ReadInformationalExceptions(SafeFileHandle handle)
    {
        var page = SendLogSense(handle, ScsiLogSenseParser.InformationalExceptionsPage);
        if (page is null)
        {
            return null;
        }

        var (additionalSenseCode, additionalSenseCodeQualifier) = ScsiLogSenseParser.ParseInformationalExceptions(page);
        // A page the parser finds no sense code in is treated the same as a failed query.
        return additionalSenseCode is null ? null : (additionalSenseCode, additionalSenseCodeQualifier);
    }

    private static IReadOnlyList<SmartAttribute> ReadMiniportSmartAttributes(SafeFileHandle handle)
    {
        var data = SendMiniportSmart(handle, AtaSmartCommand.ReadData);
        // SendMiniportSmart returns exactly MiniportDataSize bytes or null, so this length check
        // only rejects null in practice.
        return data is not null && data.Length >= MiniportDataSize
            ? AtaSmartParser.ParseAttributes(data, null)
            : Array.Empty<SmartAttribute>();
    }

    private static byte[]? SendLogSense(SafeFileHandle handle, byte pageCode)
    {
        var cdb = new byte[10];
        cdb[0] = LogSenseOpcode;
        // Keeps only the low six bits of the page code; for example 0x92 & 0x3F gives 0x12, and
        // ORing 0x40 gives 0x52.
        cdb[2] = (byte)(LogSensePageControlCurrent | (pageCode & 0x3F));
        cdb[7] = 0;
        cdb[8] = LogSenseAllocationLength;

        int headerSize = Marshal.SizeOf<SCSI_PASS_THROUGH_DIRECT>();
        // The pass-through structure is followed directly by the sense bytes, matching
        // SenseInfoOffset = headerSize.
        var buffer = new byte[headerSize + SenseLength];
        var data = new byte[LogSenseAllocationLength];
        // Both arrays are pinned so that DataBuffer and the structure address stay valid while the
        // driver uses them; the finally block unpins them even on early return.
        GCHandle dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

        try
        {
            var request = new SCSI_PASS_THROUGH_DIRECT
            {
                Length = (ushort)headerSize,
                CdbLength = (byte)cdb.Length,
                SenseInfoLength = SenseLength,
                DataIn = 1,
                DataTransferLength = LogSenseAllocationLength,
                TimeOutValue = TimeoutSeconds,
                DataBuffer = dataHandle.AddrOfPinnedObject(),
                SenseInfoOffset = (uint)headerSize,
                Cdb = new byte[16]
            };
            // The 10-byte CDB fills the front of the 16-byte field, and the remaining bytes stay
            // zero.
            Array.Copy(cdb, request.Cdb, cdb.Length);

            Marshal.StructureToPtr(request, bufferHandle.AddrOfPinnedObject(), false);
            // The same buffer carries the request in and the completed structure out, which is why
            // it is read back below.
            if (!NativeMethods.TryDeviceIoControlInPlace(handle, NativeConstants.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, out _))
            {
                return null;
            }

            var result = Marshal.PtrToStructure<SCSI_PASS_THROUGH_DIRECT>(bufferHandle.AddrOfPinnedObject());
            // A successful ioctl is still rejected when the device reports a nonzero SCSI status.
            return result.ScsiStatus == 0 ? data : null;
        }
        finally
        {
            dataHandle.Free();
            bufferHandle.Free();
        }
    }

    private static byte[]? SendMiniportSmart(SafeFileHandle handle, byte feature)
    {
        // Input is 28 + 32 + 512 = 572 bytes and output is 28 + 16 + 512 = 556 bytes.
        var input = new byte[MiniportHeaderSize + MiniportInputHeaderSize + MiniportDataSize];
        var output = new byte[MiniportHeaderSize + MiniportOutputHeaderSize + MiniportDataSize];
        // The header length field gets 32 + 512 = 544, the size of everything after the header.
        WriteSrbHeader(input.AsSpan(0, MiniportHeaderSize), MiniportInputHeaderSize + MiniportDataSize);
        WriteSendCmdInParams(input.AsSpan(MiniportHeaderSize), feature);

        if (!NativeMethods.TryDeviceIoControl(handle, NativeConstants.IOCTL_SCSI_MINIPORT_SMART, input, output, out _))
        {
            return null;
        }

        // Bytes 20 to 23 are the return-code field that WriteSrbHeader zeroed, and a nonzero value
        // means the miniport failed.
        if (BinaryPrimitives.ReadUInt32LittleEndian(output.AsSpan(20, 4)) != 0)
        {
            return null;
        }

        var payload = output.AsSpan(MiniportHeaderSize);
        if (payload[4] != 0)
        {
            return null;
        }

        // The 512 data bytes start at output offset 28 + 16 = 44 and are copied out of the shared
        // output buffer.
        return payload.Slice(MiniportOutputHeaderSize, MiniportDataSize).ToArray();
    }

    private static void WriteSrbHeader(Span<byte> header, int payloadLength)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(header[..4], MiniportHeaderSize);
        // The eight ASCII characters exactly fill the eight-byte signature slice.
        Encoding.ASCII.GetBytes("SCSIDISK").CopyTo(header.Slice(4, 8));
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(12, 4), TimeoutSeconds);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(16, 4), 0x001B0502);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(20, 4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(24, 4), (uint)payloadLength);
    }

    private static void WriteSendCmdInParams(Span<byte> buffer, byte feature)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(buffer[..4], MiniportDataSize);
        // The caller's SMART feature byte, such as AtaSmartCommand.ReadData, selects which SMART
        // operation the drive runs.
        buffer[4] = feature;
        buffer[5] = 0x01;
        buffer[6] = 0x01;
        buffer[7] = AtaTaskFile.SmartCylinderLow;
        buffer[8] = AtaTaskFile.SmartCylinderHigh;
        buffer[9] = AtaTaskFile.DriveHeadMaster;
        buffer[10] = AtaTaskFile.CommandSmart;
        buffer[11] = 0x00;
        buffer[12] = 0x00;
    }
}
