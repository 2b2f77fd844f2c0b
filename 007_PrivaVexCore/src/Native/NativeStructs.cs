using System.Runtime.InteropServices;

namespace PrivaVex.Core.Native;

/// <summary>
/// The eight ATA task-file registers of an ATA_PASS_THROUGH_EX (its
/// <c>PreviousTaskFile</c> / <c>CurrentTaskFile</c> UCHAR[8] arrays).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ATA_TASK_FILE
{
    /// <summary>Features register (Error on return).</summary>
    public byte Features;
    /// <summary>Sector Count register.</summary>
    public byte SectorCount;
    /// <summary>Sector Number / LBA low register.</summary>
    public byte SectorNumber;
    /// <summary>Cylinder Low / LBA mid register.</summary>
    public byte CylinderLow;
    /// <summary>Cylinder High / LBA high register.</summary>
    public byte CylinderHigh;
    /// <summary>Drive/Head (Device) register.</summary>
    public byte DriveHead;
    /// <summary>Command register (Status on return).</summary>
    public byte Command;
    /// <summary>Reserved; zero.</summary>
    public byte Reserved;
}

/// <summary>ATA_PASS_THROUGH_EX (ntddscsi.h): the IOCTL_ATA_PASS_THROUGH header (48 bytes on x64).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ATA_PASS_THROUGH_EX
{
    /// <summary>Size of this structure.</summary>
    public ushort Length;
    /// <summary>ATA_FLAGS_* bits.</summary>
    public ushort AtaFlags;
    /// <summary>SCSI path id.</summary>
    public byte PathId;
    /// <summary>SCSI target id.</summary>
    public byte TargetId;
    /// <summary>Logical unit.</summary>
    public byte Lun;
    /// <summary>Reserved.</summary>
    public byte ReservedAsUchar;
    /// <summary>Bytes to transfer.</summary>
    public uint DataTransferLength;
    /// <summary>Timeout in seconds.</summary>
    public uint TimeOutValue;
    /// <summary>Reserved.</summary>
    public uint ReservedAsUlong;
    /// <summary>Offset of the data area from the start of the buffer (ULONG_PTR).</summary>
    public nint DataBufferOffset;
    /// <summary>Previous (48-bit high-order) task-file registers.</summary>
    public ATA_TASK_FILE PreviousTaskFile;
    /// <summary>Current task-file registers.</summary>
    public ATA_TASK_FILE CurrentTaskFile;
}

/// <summary>SCSI_PASS_THROUGH (ntddscsi.h): the IOCTL_SCSI_PASS_THROUGH header, data at an offset.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SCSI_PASS_THROUGH
{
    /// <summary>Size of this structure.</summary>
    public ushort Length;
    /// <summary>SCSI status returned by the device.</summary>
    public byte ScsiStatus;
    /// <summary>SCSI path id.</summary>
    public byte PathId;
    /// <summary>SCSI target id.</summary>
    public byte TargetId;
    /// <summary>Logical unit.</summary>
    public byte Lun;
    /// <summary>Bytes of <see cref="Cdb"/> in use.</summary>
    public byte CdbLength;
    /// <summary>Size of the sense area.</summary>
    public byte SenseInfoLength;
    /// <summary>SCSI_IOCTL_DATA_OUT (0), SCSI_IOCTL_DATA_IN (1) or SCSI_IOCTL_DATA_UNSPECIFIED (2).</summary>
    public byte DataIn;
    /// <summary>Bytes to transfer.</summary>
    public uint DataTransferLength;
    /// <summary>Timeout in seconds.</summary>
    public uint TimeOutValue;
    /// <summary>Offset of the data area from the start of the buffer (ULONG_PTR).</summary>
    public nuint DataBufferOffset;
    /// <summary>Offset of the sense area from the start of the buffer.</summary>
    public uint SenseInfoOffset;
    /// <summary>Command descriptor block (16 bytes).</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] Cdb;
}

/// <summary>SCSI_PASS_THROUGH_DIRECT (ntddscsi.h): the IOCTL_SCSI_PASS_THROUGH_DIRECT header, data by pointer.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SCSI_PASS_THROUGH_DIRECT
{
    /// <summary>Size of this structure.</summary>
    public ushort Length;
    /// <summary>SCSI status returned by the device.</summary>
    public byte ScsiStatus;
    /// <summary>SCSI path id.</summary>
    public byte PathId;
    /// <summary>SCSI target id.</summary>
    public byte TargetId;
    /// <summary>Logical unit.</summary>
    public byte Lun;
    /// <summary>Bytes of <see cref="Cdb"/> in use.</summary>
    public byte CdbLength;
    /// <summary>Size of the sense area.</summary>
    public byte SenseInfoLength;
    /// <summary>SCSI_IOCTL_DATA_OUT (0), SCSI_IOCTL_DATA_IN (1) or SCSI_IOCTL_DATA_UNSPECIFIED (2).</summary>
    public byte DataIn;
    /// <summary>Bytes to transfer.</summary>
    public uint DataTransferLength;
    /// <summary>Timeout in seconds.</summary>
    public uint TimeOutValue;
    /// <summary>Pointer to the (pinned) data buffer.</summary>
    public IntPtr DataBuffer;
    /// <summary>Offset of the sense area from the start of the buffer.</summary>
    public uint SenseInfoOffset;
    /// <summary>Command descriptor block (16 bytes).</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] Cdb;
}

/// <summary>STORAGE_PROPERTY_QUERY (winioctl.h): the IOCTL_STORAGE_QUERY_PROPERTY input (12 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct STORAGE_PROPERTY_QUERY
{
    /// <summary>Property asked for.</summary>
    public STORAGE_PROPERTY_ID PropertyId;
    /// <summary>Kind of query.</summary>
    public STORAGE_QUERY_TYPE QueryType;
    /// <summary>First byte of the AdditionalParameters[1] array.</summary>
    public byte AdditionalParameters;
}

/// <summary>STORAGE_PROTOCOL_SPECIFIC_DATA (winioctl.h): a protocol request or reply (40 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct STORAGE_PROTOCOL_SPECIFIC_DATA
{
    /// <summary>Protocol of the request.</summary>
    public STORAGE_PROTOCOL_TYPE ProtocolType;
    /// <summary>Protocol data type (for NVMe: 1 identify, 2 log page, 3 feature).</summary>
    public uint DataType;
    /// <summary>Request value (for a log page: the log id).</summary>
    public uint ProtocolDataRequestValue;
    /// <summary>Request sub-value.</summary>
    public uint ProtocolDataRequestSubValue;
    /// <summary>Offset of the protocol data, from the start of this structure.</summary>
    public uint ProtocolDataOffset;
    /// <summary>Length of the protocol data.</summary>
    public uint ProtocolDataLength;
    /// <summary>Fixed return data (e.g. an NVMe completion DWORD 0).</summary>
    public uint FixedProtocolReturnData;
    /// <summary>Second request sub-value.</summary>
    public uint ProtocolDataRequestSubValue2;
    /// <summary>Third request sub-value.</summary>
    public uint ProtocolDataRequestSubValue3;
    /// <summary>Fourth request sub-value.</summary>
    public uint ProtocolDataRequestSubValue4;
}

/// <summary>STORAGE_PROTOCOL_DATA_DESCRIPTOR (winioctl.h): the protocol-specific query output header (48 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct STORAGE_PROTOCOL_DATA_DESCRIPTOR
{
    /// <summary>Structure version.</summary>
    public uint Version;
    /// <summary>Structure size.</summary>
    public uint Size;
    /// <summary>Where the returned protocol data lies.</summary>
    public STORAGE_PROTOCOL_SPECIFIC_DATA ProtocolSpecificData;
}

/// <summary>STORAGE_DEVICE_NUMBER (winioctl.h): the IOCTL_STORAGE_GET_DEVICE_NUMBER output.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct STORAGE_DEVICE_NUMBER
{
    /// <summary>FILE_DEVICE_* type.</summary>
    public uint DeviceType;
    /// <summary>Physical disk number.</summary>
    public uint DeviceNumber;
    /// <summary>Partition number, or 0xFFFFFFFF when the device has no partitions.</summary>
    public uint PartitionNumber;
}
