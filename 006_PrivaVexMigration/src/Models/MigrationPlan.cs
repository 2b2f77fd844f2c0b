/*
 * Models a partition-by-partition plan for copying a source disk onto a target disk. Each
 * PlannedPartition pairs a source byte extent with its target extent. SourcePartition, VolumeInfo
 * and the shadow copy types describe what exists on the source, and PartitionTypes holds the MBR
 * type bytes and GPT type GUIDs used to classify partitions. MigrationPlan derives its usability
 * from RefusalReason and the partition list. TryMapSourceOffset translates a source disk byte
 * offset into the matching target offset through the smallest source extent that contains it.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivaVex.Migration.Models;

public sealed class MigrationPlan
{
    public IReadOnlyList<PlannedPartition> Partitions { get; init; } = System.Array.Empty<PlannedPartition>();

    public MigrationCloneMode CloneMode { get; init; }

    /// <summary>
    /// Defaults to -1 when unset; GrowPartition reads the IsGrowPartition flags instead of this
    /// index.
    /// </summary>
    public int GrowPartitionSourceIndex { get; init; } = -1;

    public long LeftoverBytes { get; init; }

    public long NewCapacityBytes { get; init; }

    public long TotalSourceBytes { get; init; }

    public string? RefusalReason { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();

    public MigrationPlan(DiskLayout source, DiskLayout target)
    {
        // Both disks are required at construction, so Source and Target are never null afterwards.
        Source = source ?? throw new System.ArgumentNullException(nameof(source));
        Target = target ?? throw new System.ArgumentNullException(nameof(target));
    }

    public DiskLayout Source { get; }

    public DiskLayout Target { get; }

    public PlannedPartition? GrowPartition => Partitions.FirstOrDefault(p => p.IsGrowPartition);

    public bool IsRefused => !string.IsNullOrEmpty(RefusalReason);

    /// <summary>
    /// A plan without a refusal reason still fails when its partition list is empty.
    /// </summary>
    public bool IsSuccess => !IsRefused && Partitions.Count > 0;

    /// <summary>
    /// Both conditions are needed: MatchSourceLayout mode, or zero leftover bytes, gives false.
    /// </summary>
    public bool WillGrowWindows => CloneMode == MigrationCloneMode.GrowWindowsToFill && LeftoverBytes > 0;

    /// <summary>
    /// Extended containers are skipped, and every other partition needs a non-negative source index
    /// and a positive source size. A successful plan holding only containers passes.
    /// </summary>
    public bool SupportsSectorBySector =>
        IsSuccess &&
        Partitions
            .Where(p => !p.IsExtendedContainer)
            .All(p => p.SourceIndex >= 0 && p.SourceSizeBytes > 0);

    public string LeftoverText => DiskLayout.FormatBytes(LeftoverBytes);

    public string NewCapacityText => DiskLayout.FormatBytes(NewCapacityBytes);

    public bool TryMapSourceOffset(long sourceOffsetBytes, out long targetOffsetBytes)
    {
        // The out value is zeroed first so a false return still leaves it defined.
        targetOffsetBytes = 0;

        PlannedPartition? owner = null;
        foreach (var partition in Partitions)
        {
            // Ranges are half-open, so an offset equal to a partition's end belongs to whatever
            // range starts there, not to this one.
            if (sourceOffsetBytes < partition.SourceOffsetBytes || sourceOffsetBytes >= partition.SourceEndBytes)
            {
                continue;
            }

            // Volume offsets can resolve through an overlapping container. Prefer the
            // most specific source range so logical data never maps into its extended
            // container's header space.
            if (owner is null || partition.SourceSizeBytes < owner.SourceSizeBytes)
            {
                // The comparison is strict, so among equal-sized matching ranges the one earliest
                // in list order keeps ownership.
                owner = partition;
            }
        }

        if (owner is null)
        {
            return false;
        }

        // The offset keeps its distance from the owner's start. For example, source start
        // 1,048,576, target start 2,097,152 and source offset 1,050,000 give 2,097,152 + 1,424 =
        // 2,098,576. The result is not clamped to the target size.
        targetOffsetBytes = owner.TargetOffsetBytes + (sourceOffsetBytes - owner.SourceOffsetBytes);
        return true;
    }
}

public sealed class PlannedPartition
{
    public int Order { get; init; }

    public int PartitionNumber { get; init; }

    public int SourceIndex { get; init; }

    public string Name { get; init; } = string.Empty;

    public PartitionStyle Style { get; init; }

    public PartitionKind Kind { get; init; }

    public System.Guid TypeGuid { get; init; }

    public byte TypeByte { get; init; }

    public bool IsLogical { get; init; }

    public bool IsExtendedContainer { get; init; }

    public long SourceOffsetBytes { get; init; }

    public long SourceSizeBytes { get; init; }

    public long TargetOffsetBytes { get; init; }

    public long TargetSizeBytes { get; init; }

    public bool IsGrowPartition { get; init; }

    /// <summary>
    /// The end is exclusive: it is one byte past the extent's last byte.
    /// </summary>
    public long SourceEndBytes => SourceOffsetBytes + SourceSizeBytes;

    public long TargetEndBytes => TargetOffsetBytes + TargetSizeBytes;
}

public sealed class SourcePartition
{
    public int Index { get; init; }

    public int PartitionNumber { get; init; }

    public string Name { get; init; } = string.Empty;

    public long OffsetBytes { get; init; }

    public long SizeBytes { get; init; }

    public PartitionStyle Style { get; init; }

    public PartitionKind Kind { get; init; }

    public System.Guid TypeGuid { get; init; }

    public byte TypeByte { get; init; }

    public bool IsLogical { get; init; }

    public bool IsExtendedContainer { get; init; }

    public bool IsBootable { get; init; }

    public long EndOffsetBytes => OffsetBytes + SizeBytes;
}

public sealed record TargetRuleRefusal(TargetRuleKind Kind, string Message);

public sealed class VolumeInfo
{
    public string Path { get; init; } = string.Empty;

    public string Letter { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string FileSystem { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public long FreeBytes { get; init; }

    public int DiskNumber { get; init; }

    public int PartitionIndex { get; init; }

    public string RootPath { get; init; } = string.Empty;

    public bool ContainsWindows { get; init; }

    /// <summary>
    /// The match ignores case, so "ntfs" also counts as NTFS.
    /// </summary>
    public bool IsNtfs => string.Equals(FileSystem, "NTFS", System.StringComparison.OrdinalIgnoreCase);

    public bool HasLetter => !string.IsNullOrEmpty(Letter);
}

public sealed class ShadowCopyInfo
{
    public string VolumePath { get; init; } = string.Empty;

    public string? ShadowId { get; init; }

    public string? DevicePath { get; init; }

    public bool IsSystemVolume { get; init; }

    /// <summary>
    /// A shadow counts as created only when both its id and its device path are non-empty.
    /// </summary>
    public bool IsCreated => !string.IsNullOrEmpty(ShadowId) && !string.IsNullOrEmpty(DevicePath);
}

public sealed class ShadowCopySet
{
    public IReadOnlyList<ShadowCopyInfo> Shadows { get; init; } = System.Array.Empty<ShadowCopyInfo>();

    /// <summary>
    /// This is a deferred filter over Shadows, so it is re-evaluated on each enumeration.
    /// </summary>
    public IEnumerable<ShadowCopyInfo> Created => Shadows.Where(s => s.IsCreated);

    public bool Aborted { get; init; }

    public string? AbortReason { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();
}

public static class PartitionTypes
{
    public const byte MbrEsp = 0xEF;

    public const byte MbrRecovery = 0x27;

    public const byte MbrExtended = 0x05;

    public const byte MbrExtendedLba = 0x0F;

    public const byte MbrNtfs = 0x07;

    public const byte MbrDynamic = 0x42;

    public static readonly System.Guid Esp = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");

    public static readonly System.Guid Msr = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");

    public static readonly System.Guid BasicData = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");

    public static readonly System.Guid Recovery = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");

    public static readonly System.Guid LdmMetadata = new("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");

    public static readonly System.Guid LdmData = new("AF9B60A0-1431-4F62-BC68-3311714A69AD");

    /// <summary>
    /// Either of the two extended type bytes marks an MBR extended container.
    /// </summary>
    public static bool IsMbrExtended(byte typeByte) => typeByte == MbrExtended || typeByte == MbrExtendedLba;

    public static bool IsDynamicPartition(PartitionStyle style, System.Guid typeGuid, byte typeByte)
    {
        // MBR checks only the type byte and GPT checks only the GUID, and any other style is never
        // dynamic.
        return style switch
        {
            PartitionStyle.Mbr => typeByte == MbrDynamic,
            PartitionStyle.Gpt => typeGuid == LdmMetadata || typeGuid == LdmData,
            _ => false
        };
    }
}
