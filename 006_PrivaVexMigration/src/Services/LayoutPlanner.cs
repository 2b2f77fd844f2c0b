using System;
using System.Collections.Generic;
using System.Linq;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Pure partition-layout planning: given a source disk layout and a target disk, produces
/// a <see cref="MigrationPlan"/> that recreates every source partition on the target at
/// aligned offsets and sizes and selects the partition that receives the space freed by
/// a larger target disk.
///
/// This class performs no I/O, invokes no diskpart script, and modifies nothing - it only
/// computes a plan that can be previewed before any destructive work begins.
///
/// Planning rules:
/// <list type="number">
/// <item><description>The grow partition is the source's Windows-containing NTFS
/// partition when the layout identifies one, otherwise the physically last NTFS
/// partition. A logical Windows partition falls back to the physically last primary
/// NTFS partition.</description></item>
/// <item><description>Every recreated partition's offset and size are rounded UP to a
/// configurable alignment boundary; the space after the grow partition is reported as
/// leftover.</description></item>
/// <item><description>Target partitions are created in ascending source-offset order,
/// with a GPT EFI System partition first and the grow partition last. Logical partitions
/// keep their container-relative spacing, and an extended container is sized to hold
/// its logical partitions.</description></item>
/// <item><description>The plan is refused when the target is smaller than
/// the source, the layout is empty, no grow partition can be selected, or the planned
/// partitions do not fit.</description></item>
/// </list>
/// </summary>
public static class LayoutPlanner
{
    /// <summary>The default partition-boundary alignment: 1 MiB.</summary>
    public const long DefaultAlignmentBytes = 1024L * 1024L;

    /// <summary>
    /// Plans the grow-to-fill clone of <paramref name="source"/> onto
    /// <paramref name="target"/>, with all boundaries rounded to
    /// <paramref name="alignmentBytes"/>.
    /// </summary>
    /// <param name="source">The fixed, read-only source disk layout.</param>
    /// <param name="target">The target disk (current layout).</param>
    /// <param name="alignmentBytes">
    /// Partition boundary alignment in bytes (rounding unit for offsets and sizes);
    /// values of zero or less fall back to <see cref="DefaultAlignmentBytes"/>.
    /// </param>
    public static MigrationPlan Plan(
        DiskLayout source,
        DiskLayout target,
        long alignmentBytes = DefaultAlignmentBytes)
        => Plan(source, target, alignmentBytes, MigrationCloneMode.GrowWindowsToFill);

    /// <summary>
    /// Plans a migration in the requested mode; the mode is recorded on the plan.
    /// </summary>
    public static MigrationPlan Plan(
        DiskLayout source,
        DiskLayout target,
        long alignmentBytes,
        MigrationCloneMode cloneMode)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Zero or negative alignment falls back to 1 MiB instead of disabling alignment.
        long effectiveAlignment = alignmentBytes <= 0
            ? DefaultAlignmentBytes
            : alignmentBytes;

        long totalSourceBytes = source.TotalPartitionBytes;
        // This is negative when the target is smaller, and that value is still recorded on the
        // refused plan.
        long newCapacityBytes = target.TotalBytes - source.TotalBytes;
        List<string> warnings = new();

        // A layout with nothing on it has nothing to migrate.
        if (source.Partitions.Count == 0)
        {
            // Checked before the size comparison, so an empty source reports this reason even when
            // the target is also too small.
            return Refused(
                source,
                target,
                "The source disk has no partitions to migrate.",
                totalSourceBytes,
                newCapacityBytes,
                warnings,
                cloneMode);
        }

        // Migration refuses a target smaller than the source rather than truncating.
        if (target.TotalBytes < source.TotalBytes)
        {
            return Refused(
                source,
                target,
                SmallerTargetMessage(source, target),
                totalSourceBytes,
                newCapacityBytes,
                warnings,
                cloneMode);
        }

        // Select the grow partition: prefer the Windows volume's partition, falling back
        // to the last NTFS/basic partition on the disk. A logical Windows partition falls
        // back to the physically-last primary NTFS partition.
        int growIndex = SelectGrowPartition(source, warnings, out string? selectionRefusal);
        if (growIndex < 0)
        {
            return Refused(
                source,
                target,
                selectionRefusal ?? "No partition can be selected to receive the extra space.",
                totalSourceBytes,
                newCapacityBytes,
                warnings,
                cloneMode);
        }

        // Partitions are created in ascending source-offset order with a GPT ESP first
        // and the grow partition last. Logical partitions keep their container-relative
        // spacing, anchored to their extended container's new offset.
        List<int> createOrder = BuildTargetOrder(source, growIndex);
        // CapacityBytes bounds placement and leftover, while TotalBytes is used for the
        // smaller-target check above.
        long targetCapacity = target.CapacityBytes;

        // An extended container's size must also hold every logical partition chained inside
        // it, or the table cannot be built. Compute each container's required size up front.
        Dictionary<int, long> containerRequired = ComputeContainerSizes(source, createOrder, effectiveAlignment);

        // Walk the create order placing partitions back to back at aligned offsets,
        // starting one alignment unit into the disk.
        List<PlannedPartition> planned = new(createOrder.Count);
        PlannedPartition? currentContainer = null;
        long containerSourceOffset = 0;
        long logicalCursor = 0;
        // With the default alignment, the first partition starts at 1 MiB (1,048,576), never at
        // offset 0.
        long cursor = effectiveAlignment;

        for (int order = 0; order < createOrder.Count; order++)
        {
            int sourceIndex = createOrder[order];
            SourcePartition sourcePartition = source.Partitions[sourceIndex];
            bool isGrowPartition = sourceIndex == growIndex;

            long offset;
            long size;
            // A logical partition is placed relative to its container only if a container preceded
            // it in create order. Otherwise it is placed at the cursor like a primary.
            if (sourcePartition.IsLogical && currentContainer is not null)
            {
                // Re-root the logical at its container's new offset with the source's
                // aligned container-relative spacing, never before the previous logical's end.
                long containerRelativeSource = sourcePartition.OffsetBytes - containerSourceOffset;
                long containerRelativeNew = Math.Max(
                    AlignUp(containerRelativeSource, effectiveAlignment),
                    logicalCursor);
                offset = currentContainer.TargetOffsetBytes + containerRelativeNew;
                // A logical does not advance the cursor; its space is reserved by the container's
                // size from containerRequired.
                size = AlignUp(sourcePartition.SizeBytes, effectiveAlignment);
                logicalCursor = containerRelativeNew + size;
            }
            else
            {
                offset = AlignUp(cursor, effectiveAlignment);
                size = AlignUp(sourcePartition.SizeBytes, effectiveAlignment);

                // A container must be big enough for its logical contents.
                if (sourcePartition.IsExtendedContainer
                    && containerRequired.TryGetValue(sourceIndex, out long required))
                {
                    // The container takes the larger of its own aligned size and the space its
                    // logicals need.
                    size = Math.Max(size, required);
                }

                cursor = offset + size;
            }

            // This also fires when a container was enlarged for its logicals, not only for
            // alignment rounding.
            if (size != sourcePartition.SizeBytes)
            {
                warnings.Add(
                    $"Partition {sourcePartition.PartitionNumber} was rounded up from "
                    + $"{DiskLayout.FormatBytes(sourcePartition.SizeBytes)} to "
                    + $"{DiskLayout.FormatBytes(size)} for alignment.");
            }

            // PartitionNumber is the 1-based create position, so the grow partition always gets
            // the highest number. The assign-letter and recovery-attribute scripts select
            // partitions by these numbers.
            PlannedPartition planPartition = new()
            {
                Order = order + 1,
                PartitionNumber = order + 1,
                SourceIndex = sourceIndex,
                Style = sourcePartition.Style,
                Kind = sourcePartition.Kind,
                TypeGuid = sourcePartition.TypeGuid,
                TypeByte = sourcePartition.TypeByte,
                Name = sourcePartition.Name,
                IsLogical = sourcePartition.IsLogical,
                IsExtendedContainer = sourcePartition.IsExtendedContainer,
                SourceOffsetBytes = sourcePartition.OffsetBytes,
                SourceSizeBytes = sourcePartition.SizeBytes,
                TargetOffsetBytes = offset,
                TargetSizeBytes = size,
                IsGrowPartition = isGrowPartition,
            };

            planned.Add(planPartition);

            // A container stays current across following logicals; any primary clears it.
            if (sourcePartition.IsExtendedContainer)
            {
                currentContainer = planPartition;
                containerSourceOffset = sourcePartition.OffsetBytes;
                logicalCursor = 0;
            }
            else if (!sourcePartition.IsLogical)
            {
                currentContainer = null;
            }
        }

        // Refuse a layout whose planned partitions extend past the target capacity.
        long maxEnd = planned.Max(p => p.TargetEndBytes);
        if (maxEnd > targetCapacity)
        {
            return Refused(
                source,
                target,
                "The source partitions do not fit on the target disk. Free or delete "
                + "partitions on the target manually and re-run - this tool never deletes "
                + "target partitions for you.",
                totalSourceBytes,
                newCapacityBytes,
                warnings,
                cloneMode);
        }

        // The leftover is the space after the grow partition up to the end of the target.
        PlannedPartition grow = planned.First(p => p.IsGrowPartition);

        // The grow partition is created last, so this is the trailing space available to the later
        // extend step.
        long leftover = Math.Max(0, targetCapacity - grow.TargetEndBytes);
        return new MigrationPlan(source, target)
        {
            CloneMode = cloneMode,
            Partitions = planned,
            GrowPartitionSourceIndex = growIndex,
            LeftoverBytes = leftover,
            NewCapacityBytes = newCapacityBytes,
            TotalSourceBytes = totalSourceBytes,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Selects the partition-source index to grow into the freed space. Returns -1 with
    /// <paramref name="refusal"/> set when no partition can be selected at all.
    /// </summary>
    private static int SelectGrowPartition(
        DiskLayout source,
        List<string> warnings,
        out string? refusal)
    {
        refusal = null;
        // The Windows partition is preferred even when it is not the physically last NTFS
        // partition.
        int candidate = FindWindowsPartition(source);
        if (candidate < 0)
        {
            candidate = FindLastNtfs(source, requirePrimary: false);
        }

        if (candidate < 0)
        {
            refusal = "No NTFS partition could be found to receive the extra space; the layout cannot be planned.";
            return -1;
        }

        SourcePartition selected = source.Partitions[candidate];
        // A logical grow partition is never returned. Either a primary NTFS partition replaces it,
        // or the plan is refused.
        if (selected.IsLogical)
        {
            int primary = FindLastNtfs(source, requirePrimary: true);
            if (primary < 0)
            {
                refusal = "The Windows partition is an MBR logical partition that cannot be placed to receive the extra space, and no primary NTFS partition is available as a fallback.";
                return -1;
            }

            warnings.Add(
                $"The Windows partition (partition {selected.PartitionNumber}) is an MBR "
                + "logical partition; the physically-last primary NTFS partition will be "
                + "grown instead.");
            candidate = primary;
        }

        return candidate;
    }

    /// <summary>
    /// Finds the Windows partition via the volume inventory
    /// (<see cref="VolumeInfo.ContainsWindows"/> mapped back by partition number), then
    /// via the layout's own Windows kind.
    /// </summary>
    private static int FindWindowsPartition(DiskLayout source)
    {
        foreach (VolumeInfo volume in source.Volumes)
        {
            if (volume.ContainsWindows)
            {
                // The volume's PartitionIndex is matched against the 1-based PartitionNumber, not
                // a list position.
                int index = FindIndexByNumber(source, volume.PartitionIndex);
                if (index >= 0)
                {
                    return index;
                }
            }
        }

        // Used only when no Windows volume maps to a partition in the layout.
        return FindIndex(source, p => p.Kind == PartitionKind.Windows);
    }

    /// <summary>
    /// Finds the physically-last (highest offset) NTFS-qualified partition. With
    /// <paramref name="requirePrimary"/> the search is limited to primary partitions.
    /// </summary>
    private static int FindLastNtfs(DiskLayout source, bool requirePrimary)
    {
        // OrderByDescending is stable, so on equal offsets the lower index is examined first.
        IEnumerable<int> byOffsetDescending = Enumerable.Range(0, source.Partitions.Count)
            .OrderByDescending(i => source.Partitions[i].OffsetBytes);

        foreach (int index in byOffsetDescending)
        {
            SourcePartition partition = source.Partitions[index];
            // A container is never a candidate, and logicals are skipped when a primary is
            // required.
            if (partition.IsExtendedContainer || (requirePrimary && partition.IsLogical))
            {
                continue;
            }

            if (IsNtfsPartition(source, partition))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Whether a partition qualifies as an NTFS/basic grow candidate: a Windows kind, a
    /// partition carrying an NTFS volume, or otherwise a basic-data partition with no
    /// volume on it at all. Non-NTFS volumes and the ESP/MSR/recovery/extended kinds
    /// never qualify.
    /// </summary>
    private static bool IsNtfsPartition(DiskLayout source, SourcePartition partition)
    {
        if (partition.Kind == PartitionKind.Windows)
        {
            return true;
        }

        switch (partition.Kind)
        {
            case PartitionKind.Esp:
            case PartitionKind.Msr:
            case PartitionKind.Recovery:
            case PartitionKind.Extended:
                return false;
        }

        // Any volume on the partition settles the question: an NTFS volume qualifies it, and a
        // non-NTFS volume excludes it even if its type is basic data.
        bool anyOnPartition = false;
        foreach (VolumeInfo volume in source.Volumes)
        {
            if (volume.PartitionIndex == partition.PartitionNumber)
            {
                anyOnPartition = true;
                if (volume.IsNtfs)
                {
                    return true;
                }
            }
        }

        if (anyOnPartition)
        {
            return false;
        }

        // Only a partition with no volume falls through to its type; any non-MBR style is judged
        // by GUID.
        return partition.Style != PartitionStyle.Mbr
            ? partition.TypeGuid == PartitionTypes.BasicData
            : partition.TypeByte == PartitionTypes.MbrNtfs;
    }

    /// <summary>
    /// The order in which partitions are created on the target: ascending source offset
    /// with the grow partition moved to last. On a GPT disk the EFI System partition is
    /// moved first; an MBR disk's first partition is left in source order.
    /// </summary>
    private static List<int> BuildTargetOrder(DiskLayout source, int growIndex)
    {
        // The grow partition is pulled out and appended last, so it moves to the end of the target
        // even when it sat in the middle of the source.
        List<int> order = Enumerable.Range(0, source.Partitions.Count)
            .Where(i => i != growIndex)
            .OrderBy(i => source.Partitions[i].OffsetBytes)
            .ToList();

        if (source.Style == PartitionStyle.Gpt)
        {
            int espPosition = order.FindIndex(
                i => source.Partitions[i].Kind == PartitionKind.Esp);
            // Position 0 is already first and -1 means no ESP, so only a later ESP is moved.
            if (espPosition > 0)
            {
                int esp = order[espPosition];
                order.RemoveAt(espPosition);
                order.Insert(0, esp);
            }
        }

        order.Add(growIndex);
        return order;
    }

    /// <summary>
    /// Required clone size of every extended container in the recreation order: at least its
    /// aligned source size, and enough to hold each logical partition inside it at its aligned
    /// container-relative offset. Non-container partitions are absent from the result.
    /// </summary>
    private static Dictionary<int, long> ComputeContainerSizes(
        DiskLayout source,
        IReadOnlyList<int> order,
        long alignment)
    {
        Dictionary<int, long> required = new();

        foreach (int sourceIndex in order)
        {
            SourcePartition container = source.Partitions[sourceIndex];
            if (!container.IsExtendedContainer)
            {
                continue;
            }

            // The container's own aligned size is the floor, even when its logicals need less.
            long needed = AlignUp(container.SizeBytes, alignment);
            long logicalEnd = 0;
            foreach (SourcePartition logical in source.Partitions.OrderBy(p => p.OffsetBytes))
            {
                // Only logicals starting within [container offset, container end) count toward
                // this container.
                if (!logical.IsLogical
                    || logical.OffsetBytes < container.OffsetBytes
                    || logical.OffsetBytes >= container.EndOffsetBytes)
                {
                    continue;
                }

                // For example, a 10 MiB container with a 9.5 MiB logical at relative 63 KiB gives
                // 1 MiB + 10 MiB = 11 MiB, which exceeds the 10 MiB floor.
                long relativeStart = Math.Max(
                    AlignUp(logical.OffsetBytes - container.OffsetBytes, alignment),
                    logicalEnd);
                logicalEnd = relativeStart + AlignUp(logical.SizeBytes, alignment);
                needed = Math.Max(needed, logicalEnd);
            }

            required[sourceIndex] = AlignUp(needed, alignment);
        }

        return required;
    }

    /// <summary>Index of the partition with the given 1-based partition number, or -1.</summary>
    private static int FindIndexByNumber(DiskLayout source, int partitionNumber)
    {
        for (int index = 0; index < source.Partitions.Count; index++)
        {
            if (source.Partitions[index].PartitionNumber == partitionNumber)
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindIndex(
        DiskLayout source,
        System.Func<SourcePartition, bool> predicate)
    {
        for (int index = 0; index < source.Partitions.Count; index++)
        {
            if (predicate(source.Partitions[index]))
            {
                return index;
            }
        }

        return -1;
    }

    private static string SmallerTargetMessage(DiskLayout source, DiskLayout target)
    {
        // The preflight validator's wording is preferred when it produces one.
        string? existing = PreflightValidator.BuildSizeRefusal(source, target);
        if (existing is not null)
        {
            return existing;
        }

        return $"Target disk ({target.TotalSizeText}) is smaller than the source disk "
            + $"({source.TotalSizeText}). Migration requires a target of equal or larger size.";
    }

    private static MigrationPlan Refused(
        DiskLayout source,
        DiskLayout target,
        string reason,
        long totalSourceBytes,
        long newCapacityBytes,
        List<string> warnings,
        MigrationCloneMode cloneMode)
    {
        return new MigrationPlan(source, target)
        {
            CloneMode = cloneMode,
            RefusalReason = reason,
            TotalSourceBytes = totalSourceBytes,
            NewCapacityBytes = newCapacityBytes,
            Warnings = warnings.ToArray(),
        };
    }

    /// <summary>
    /// Rounds <paramref name="value"/> up to the next multiple of <paramref name="alignment"/>.
    /// Zero stays zero: a partition whose source offset or size is zero (possible on a
    /// synthetic or corrupt layout) must not be given artificial non-zero geometry.
    /// </summary>
    private static long AlignUp(long value, long alignment)
    {
        // An alignment of 1 or less makes this a no-op, and negative values are returned
        // unchanged, like zero.
        if (alignment <= 1 || value <= 0)
        {
            return value;
        }

        long remainder = value % alignment;
        // For example, 1,000,000 with 1 MiB alignment gives 1,048,576, while 2,097,152 is already
        // aligned and stays.
        return remainder == 0 ? value : value + (alignment - remainder);
    }
}
