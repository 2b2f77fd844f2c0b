/*
 * Builds disk layouts for migration tests, with offsets and sizes given in MiB. Part turns MiB
 * values into byte counts on a SourcePartition. Disk wraps partitions into a DiskLayout that has
 * 512-byte sectors and a device path built from the disk number. GptSource and MbrSource return
 * new objects on every call, so tests cannot affect each other through shared layouts.
 */
using PrivaVex.Migration.Models;

namespace PrivaVex.Tests.Migration;

/// <summary>Made-up disk layouts as DiskLayoutReader would report them, sized in MiB.</summary>
internal static class TestDisks
{
    /// <summary>
    /// 1 MiB is 1,048,576 bytes. Declaring it long makes products such as totalMiB * MiB use 64-bit
    /// arithmetic.
    /// </summary>
    public const long MiB = 1L << 20;

    /// <summary>
    /// type and typeByte default to empty, so a GPT part passes a type GUID and an MBR part passes
    /// a type byte.
    /// </summary>
    public static SourcePartition Part(int index, int number, long offsetMiB, long sizeMiB, PartitionStyle style,
        PartitionKind kind, Guid type = default, byte typeByte = 0, bool logical = false, bool container = false)
        => new()
        {
            Index = index, PartitionNumber = number, OffsetBytes = offsetMiB * MiB, SizeBytes = sizeMiB * MiB,
            Style = style, Kind = kind, TypeGuid = type, TypeByte = typeByte, IsLogical = logical, IsExtendedContainer = container,
        };

    /// <summary>
    /// With no parts given, Partitions is an empty array rather than null.
    /// </summary>
    public static DiskLayout Disk(int number, long totalMiB, PartitionStyle style, params SourcePartition[] parts)
        => new()
        {
            Number = number, DevicePath = @"\\.\PhysicalDrive" + number, Style = style, SectorSize = 512,
            TotalBytes = totalMiB * MiB, Partitions = parts,
        };

    /// <summary>GPT Windows disk: ESP, MSR, Windows (3-5 MiB), recovery (5-6 MiB).</summary>
    public static DiskLayout GptSource() => Disk(0, 8, PartitionStyle.Gpt,
        Part(0, 1, 1, 1, PartitionStyle.Gpt, PartitionKind.Esp, PartitionTypes.Esp),
        Part(1, 2, 2, 1, PartitionStyle.Gpt, PartitionKind.Msr, PartitionTypes.Msr),
        Part(2, 3, 3, 2, PartitionStyle.Gpt, PartitionKind.Windows, PartitionTypes.BasicData),
        Part(3, 4, 5, 1, PartitionStyle.Gpt, PartitionKind.Recovery, PartitionTypes.Recovery));

    /// <summary>MBR Windows disk: system reserved, Windows, an extended container with one logical.</summary>
    public static DiskLayout MbrSource() => Disk(0, 16, PartitionStyle.Mbr,
        Part(0, 1, 1, 1, PartitionStyle.Mbr, PartitionKind.Data, typeByte: 0x07),
        Part(1, 2, 2, 3, PartitionStyle.Mbr, PartitionKind.Windows, typeByte: 0x07),
        Part(2, 0, 5, 4, PartitionStyle.Mbr, PartitionKind.Extended, typeByte: 0x0F, container: true),
        Part(3, 5, 6, 2, PartitionStyle.Mbr, PartitionKind.Data, typeByte: 0x07, logical: true));
}
