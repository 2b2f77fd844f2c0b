using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using Win32 = PrivaVex.Core.Native.NativeMethods;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// SATA behind SAT-compliant USB bridges, via
/// <c>IOCTL_SCSI_PASS_THROUGH_DIRECT</c>.
/// <para>
/// CDBs include 12-byte ATA PASS-THROUGH (0xA1) and 16-byte ATA PASS-THROUGH
/// (0x85), plus vendor-proprietary CDBs for known bridge families. The IOCTL is
/// sent in place on one pinned buffer holding the request and its sense data.
/// </para>
/// <para>
/// For the bridge path the drive/head byte is tried with the device targets
/// 0xA0 and 0xB0 (<see cref="DeviceTargets"/>).
/// </para>
/// </summary>
public static class ScsiAtaPassThrough
{
    // CDB opcodes: 0x85 ATA-16, 0xA1 ATA-12.
    public const byte OpcodeAta16 = 0x85;
    public const byte OpcodeAta12 = 0xA1;

    // Protocol field values: PIO-in 0x04, non-data 0x03.
    public const byte ProtocolPioDataIn = 0x04;
    public const byte ProtocolNonData = 0x03;

    /// <summary>
    /// CDB byte 2 bits. With data-in they combine with transfer length code 2 to give 0x0E.
    /// </summary>
    public const byte TransferDirectionBit = 0x08;
    public const byte ByteBlockBit = 0x04;

    // ASM1352R only: protocol values selecting the bridge's port 0 or port 1.
    public const byte Asm1352rProtocolPort0 = 0x0D;
    public const byte Asm1352rProtocolPort1 = 0x0E;

    /// <summary>
    /// Direction code for a read. Non-data requests send 0.
    /// </summary>
    private const byte ScsiIoctlDataIn = 1;
    /// <summary>
    /// The sense bytes sit directly after the header in the same output buffer.
    /// </summary>
    private const int SenseLength = 32;
    /// <summary>
    /// Every data-in transfer is one 512-byte sector, whatever SectorCount says.
    /// </summary>
    private const int TransferLength = 512;

    private const uint TimeoutSeconds = 10;

    /// <summary>
    /// Builds the CDB. <paramref name="useAta16"/> selects the 16-byte form;
    /// <see langword="false"/> selects the 12-byte form via 0xA1.
    /// </summary>
    public static byte[] BuildCdb(AtaTaskFile task, bool dataIn, bool useAta16 = true)
    {
        byte[] cdb = new byte[useAta16 ? 16 : 12];
        cdb[0] = useAta16 ? OpcodeAta16 : OpcodeAta12;
        // The protocol sits above bit 0. PIO-in gives 0x04 << 1 = 0x08, non-data gives 0x03 << 1 =
        // 0x06.
        cdb[1] = (byte)(((dataIn ? ProtocolPioDataIn : ProtocolNonData) << 1)); // multiple count = 0
        // Non-data commands transfer nothing, so byte 2 stays 0.
        cdb[2] = dataIn ? (byte)(TransferDirectionBit | ByteBlockBit | 2) : (byte)0;

        if (useAta16)
        {
            // ATA-16 uses the even offsets 4 to 12 for the register bytes. The odd bytes between
            // them stay zero.
            cdb[4] = task.Feature;
            cdb[6] = task.SectorCount;
            cdb[8] = task.SectorNumber;
            cdb[10] = task.CylinderLow;
            cdb[12] = task.CylinderHigh;
            cdb[13] = task.DriveHead;
            cdb[14] = task.Command;
        }
        else
        {
            // The 12-byte form packs the same registers contiguously from byte 3.
            cdb[3] = task.Feature;
            cdb[4] = task.SectorCount;
            cdb[5] = task.SectorNumber;
            cdb[6] = task.CylinderLow;
            cdb[7] = task.CylinderHigh;
            cdb[8] = task.DriveHead;
            cdb[9] = task.Command;
        }

        return cdb;
    }

    /// <summary>
    /// Builds a family-specific CDB. Vendor families get a proprietary template
    /// in which only the drive/head byte (and, for SMART, the feature byte) is
    /// patched; the ASM1352R gets a 12-byte CDB with its port protocol value;
    /// any other family uses the standard ATA PASS-THROUGH CDB.
    /// </summary>
    public static byte[] BuildCdb(AtaTaskFile task, bool dataIn, SatBridgeFamily family, bool useAta16 = true, byte asm1352rProtocol = Asm1352rProtocolPort1)
    {
        // Vendor families return before the ASM1352R and standard paths. dataIn and useAta16 do
        // not affect their CDB.
        if (family is SatBridgeFamily.Sunplus or SatBridgeFamily.IoData or SatBridgeFamily.Logitec
            or SatBridgeFamily.Prolific or SatBridgeFamily.Jmicron or SatBridgeFamily.Cypress)
        {
            return BuildVendorCdb(family, task);
        }

        if (family == SatBridgeFamily.Asm1352R)
        {
            return BuildAsm1352rCdb(task, asm1352rProtocol);
        }

        // Unknown and any other unlisted family take the standard CDB.
        return BuildCdb(task, dataIn, useAta16);
    }

    // ASM1352R: 12-byte ATA PASS-THROUGH with the port-specific protocol value.
    // IDENTIFY DEVICE only sets the sector count; other commands copy the task
    // file registers.
    private static byte[] BuildAsm1352rCdb(AtaTaskFile task, byte protocol)
    {
        byte[] cdb = new byte[12];
        cdb[0] = OpcodeAta12;
        // Port 0 gives 0x0D << 1 = 0x1A, port 1 gives 0x0E << 1 = 0x1C.
        cdb[1] = (byte)(protocol << 1); // multiple count = 0
        cdb[2] = 0x0E; // byte block + transfer direction (from device)
        if (task.Command == AtaTaskFile.CommandIdentify)
        {
            cdb[4] = 0x01; // SectorCount = 1 (IDENTIFY DEVICE, 512 bytes)
        }
        else
        {
            cdb[3] = task.Feature;
            cdb[4] = task.SectorCount;
            cdb[5] = task.SectorNumber;
            cdb[6] = task.CylinderLow;
            cdb[7] = task.CylinderHigh;
        }

        cdb[8] = task.DriveHead;
        cdb[9] = task.Command;           // 0xB0 (SMART) / 0xEC (IDENTIFY DEVICE)
        return cdb;
    }

    // IDENTIFY DEVICE (0xEC) uses the identify template; every other command
    // uses the SMART template. For SMART (0xB0) the feature byte is patched in.
    private static byte[] BuildVendorCdb(SatBridgeFamily family, AtaTaskFile task)
    {
        (byte[] cdb, int commandOffset, int driveHeadOffset) = task.Command == AtaTaskFile.CommandIdentify
            ? IdentifyTemplate(family)
            : SmartTemplate(family);

        // Identify templates carry command offset -1. Only 0xB0 writes at the command offset, and
        // 0xEC never reaches this branch.
        if (task.Command == AtaTaskFile.CommandSmart)
        {
            cdb[commandOffset] = task.Feature;
        }
        // The drive/head byte is patched in both templates.
        cdb[driveHeadOffset] = task.DriveHead;
        return cdb;
    }

    // Per-family vendor CDB templates; the default entry serves any other
    // vendor family routed to this path.
    private static (byte[] Cdb, int CommandOffset, int DriveHeadOffset) IdentifyTemplate(SatBridgeFamily family) => family switch
    {
        SatBridgeFamily.Sunplus => (new byte[] { 0xF8, 0x00, 0x22, 0x10, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xEC }, -1, 10),
        SatBridgeFamily.IoData => (new byte[] { 0xE3, 0x00, 0x00, 0x01, 0x01, 0x00, 0x00, 0x00, 0xEC, 0x00, 0x00, 0x00 }, -1, 7),
        SatBridgeFamily.Logitec => (new byte[] { 0xE0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xEC, 0x4C }, -1, 7),
        SatBridgeFamily.Prolific => (new byte[] { 0xD8, 0x15, 0x00, 0x00, 0x06, 0x7B, 0x00, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xEC }, -1, 14),
        SatBridgeFamily.Jmicron => (new byte[] { 0xDF, 0x10, 0x00, 0x02, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xEC }, -1, 10),
        _ => (new byte[] { 0x24, 0x24, 0x00, 0xBE, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xEC, 0x00, 0x00, 0x00 }, -1, 11),
    };

    private static (byte[] Cdb, int CommandOffset, int DriveHeadOffset) SmartTemplate(SatBridgeFamily family) => family switch
    {
        SatBridgeFamily.Sunplus => (new byte[] { 0xF8, 0x00, 0x22, 0x10, 0x01, 0x00, 0x01, 0x00, 0x4F, 0xC2, 0x00, 0xB0 }, 5, 10),
        SatBridgeFamily.IoData => (new byte[] { 0xE3, 0x00, 0x00, 0x00, 0x00, 0x4F, 0xC2, 0x00, 0xB0, 0x00, 0x00, 0x00 }, 2, 7),
        SatBridgeFamily.Logitec => (new byte[] { 0xE0, 0x00, 0x00, 0x00, 0x00, 0x4F, 0xC2, 0x00, 0xB0, 0x4C }, 2, 7),
        SatBridgeFamily.Prolific => (new byte[] { 0xD8, 0x15, 0x00, 0x00, 0x06, 0x7B, 0x00, 0x00, 0x02, 0x00, 0x01, 0x00, 0x4F, 0xC2, 0x00, 0xB0 }, 3, 14),
        SatBridgeFamily.Jmicron => (new byte[] { 0xDF, 0x10, 0x00, 0x02, 0x00, 0x00, 0x01, 0x01, 0x4F, 0xC2, 0x00, 0xB0 }, 5, 10),
        _ => (new byte[] { 0x24, 0x24, 0x00, 0xBE, 0x01, 0x00, 0x00, 0x00, 0x00, 0x4F, 0xC2, 0x00, 0xB0, 0x00, 0x00, 0x00 }, 6, 11),
    };

    /// <summary>
    /// Builds the CDBs to try for the given bridge family:
    /// <see cref="SatBridgeFamily.Unknown"/> gets the 12-byte then the 16-byte
    /// standard CDB; every other family returns its single family CDB.
    /// </summary>
    public static IReadOnlyList<byte[]> BuildAttemptCdbs(AtaTaskFile task, bool dataIn, SatBridgeFamily family)
        => family == SatBridgeFamily.Unknown
            ? new[] { BuildCdb(task, dataIn, useAta16: false), BuildCdb(task, dataIn, useAta16: true) }
            : new[] { BuildCdb(task, dataIn, family, useAta16: true, Asm1352rProtocolPort1) };

    /// <summary>
    /// No device-target loop: the drive/head byte from task is sent as given.
    /// </summary>
    public static byte[]? Send(SafeFileHandle handle, AtaTaskFile task, bool dataIn = true)
    {
        // Try 16-byte first, then fall back to 12-byte.
        return SendOnce(handle, task, dataIn, useAta16: true)
            ?? SendOnce(handle, task, dataIn, useAta16: false);
    }

    // Sends the family's attempt CDBs, trying both device targets (0xA0, 0xB0)
    // in the drive/head byte; the first answer wins.
    public static byte[]? SendViaBridge(SafeFileHandle handle, AtaTaskFile task, SatBridgeFamily family, bool dataIn = true)
    {
        // Targets form the outer loop, so every CDB form is tried with 0xA0 before any with 0xB0.
        // Unknown makes up to four sends; other families make up to two.
        foreach (byte target in DeviceTargets)
        {
            AtaTaskFile targeted = task with { DriveHead = target };
            IReadOnlyList<byte[]> attempts = BuildAttemptCdbs(targeted, dataIn, family);
            foreach (byte[] cdb in attempts)
            {
                byte[]? result = SendOnce(handle, targeted, dataIn, cdb);
                if (result is not null)
                {
                    return result;
                }
            }
        }

        return null;
    }

    private static byte[]? SendOnce(SafeFileHandle handle, AtaTaskFile task, bool dataIn, bool useAta16)
        => SendOnce(handle, task, dataIn, BuildCdb(task, dataIn, useAta16));

    private static byte[]? SendOnce(SafeFileHandle handle, AtaTaskFile task, bool dataIn, byte[] cdb)
    {
        int headerSize = Marshal.SizeOf<SCSI_PASS_THROUGH_DIRECT>();
        // Header followed by 32 sense bytes. SenseInfoOffset = headerSize points at them.
        byte[] output = new byte[headerSize + SenseLength];

        // The data buffer and the request buffer are pinned manually for the
        // in-place IOCTL.
        byte[] data = dataIn ? new byte[TransferLength] : Array.Empty<byte>();
        GCHandle dataPin = default;
        GCHandle structPin = default;
        try
        {
            IntPtr dataBuffer = IntPtr.Zero;
            if (dataIn)
            {
                dataPin = GCHandle.Alloc(data, GCHandleType.Pinned);
                dataBuffer = dataPin.AddrOfPinnedObject();
            }

            // Pinned because the IOCTL writes status and sense back into this buffer in place.
            structPin = GCHandle.Alloc(output, GCHandleType.Pinned);

            var request = new SCSI_PASS_THROUGH_DIRECT
            {
                Length = (ushort)headerSize,
                CdbLength = (byte)cdb.Length,
                SenseInfoLength = SenseLength,
                DataIn = dataIn ? ScsiIoctlDataIn : (byte)0,
                DataTransferLength = (uint)(dataIn ? TransferLength : 0),
                TimeOutValue = TimeoutSeconds,
                DataBuffer = dataBuffer,
                SenseInfoOffset = (uint)headerSize,
                Cdb = new byte[16],
            };
            Array.Copy(cdb, request.Cdb, cdb.Length);
            Marshal.StructureToPtr(request, structPin.AddrOfPinnedObject(), fDeleteOld: false);

            if (!Win32.TryDeviceIoControlInPlace(
                    handle,
                    Win32.IOCTL_SCSI_PASS_THROUGH_DIRECT,
                    output,
                    out _))
            {
                return null;
            }

            // Status and sense are read back from the same pinned buffer after the call.
            var result = Marshal.PtrToStructure<SCSI_PASS_THROUGH_DIRECT>(structPin.AddrOfPinnedObject());
            // Status 0 returns the buffer. For non-data commands that is an empty array, which
            // still tells success apart from null.
            return result.ScsiStatus == 0 ? data : null;
        }
        finally
        {
            // Each pin is checked on its own because an exception can leave the second one
            // unallocated.
            if (structPin.IsAllocated)
            {
                structPin.Free();
            }

            if (dataPin.IsAllocated)
            {
                dataPin.Free();
            }
        }
    }

    // Device targets tried in the drive/head byte (0xA0 and 0xB0).
    private static readonly byte[] DeviceTargets = { AtaTaskFile.DriveHeadMaster, AtaTaskFile.DriveHeadSlave };
}
