using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Result of mapping a filesystem's allocated-cluster map into a clone plan for one
/// partition (<see cref="UsedSpacePlanner"/>): the partition-relative <see cref="ByteRange"/>s
/// to copy, the remaining ranges that are not copied, plus the byte accounting for the UI.
/// </summary>
public sealed class UsedSpacePlan
{
    /// <summary>
    /// <see langword="true"/> when the planner could not exclude anything and there is exactly
    /// one <see cref="CopyRanges"/> entry equal to the whole partition — the caller then copies
    /// the entire partition range.
    /// </summary>
    public required bool IsFullCopy { init; get; }

    /// <summary>
    /// Partition-relative byte ranges to read from the source, ascending, merged, and
    /// granularity-aligned. In the <see cref="IsFullCopy"/> fallback this is a single range
    /// covering the whole partition.
    /// </summary>
    public IReadOnlyList<ByteRange> CopyRanges { init; get; } = [];

    /// <summary>
    /// Partition-relative byte ranges not covered by <see cref="CopyRanges"/> — the complement
    /// of the copy ranges within the partition, ascending. Empty in the full-copy fallback.
    /// </summary>
    public IReadOnlyList<ByteRange> ZeroFillRanges { init; get; } = [];

    /// <summary><see cref="CopyRanges"/> total length, in bytes.</summary>
    public required long UsedBytes { init; get; }

    /// <summary><see cref="ZeroFillRanges"/> total length, in bytes.</summary>
    public required long ZeroFillBytes { init; get; }

    /// <summary>The whole partition length, in bytes.</summary>
    public required long TotalBytes { init; get; }

    /// <summary>
    /// Recommended reader chunk size for copying these ranges, in bytes.
    /// </summary>
    public required long ChunkSizeBytes { init; get; }
}

/// <summary>
/// Pure planner for the “copy used space only” clone mode: converts an allocated-cluster map
/// into the byte ranges a raw clone must read and write, ignoring free space. No I/O and no
/// OS queries.
/// </summary>
/// <remarks>
/// Ranges are expanded outward to the alignment granularity in absolute (disk) byte space,
/// clamped to the partition, merged, and converted to partition-relative offsets. Any case
/// where nothing usable remains degrades to a full copy of the partition.
/// </remarks>
public static class UsedSpacePlanner
{
    /// <summary>
    /// Default rounding granularity: one mebibyte — a whole number of common cluster and
    /// sector sizes.
    /// </summary>
    public const long DefaultAlignmentBytes = 1L << 20;

    /// <summary>
    /// Default <see cref="UsedSpacePlan.ChunkSizeBytes"/>: 1 MiB.
    /// </summary>
    public const int DefaultChunkSizeBytes = 1 << 20;

    /// <summary>
    /// Builds the used-space plan.
    /// </summary>
    /// <param name="allocatedClusters">
    /// Volume-relative allocated clusters. May contain clusters past the partition's end —
    /// both edges of every range are clamped to the partition before rounding.
    /// </param>
    /// <param name="clusterSizeBytes">Bytes per cluster; a non-positive value falls back to a full copy.</param>
    /// <param name="partitionSourceOffsetBytes">Source physical byte offset of the partition start.</param>
    /// <param name="partitionSizeBytes">Partition length in bytes; a non-positive value yields an empty full-copy plan.</param>
    /// <param name="alignmentBytes">
    /// Rounding granularity (default 1 MiB); a value of 1 or less disables rounding.
    /// </param>
    /// <param name="chunkSizeBytes">Reader chunk size recommended in the plan; positive, else the default.</param>
    /// <returns>The plan; see <see cref="UsedSpacePlan.IsFullCopy"/> for the fallback cases.</returns>
    /// <remarks>
    /// <para>
    /// <b>Fallback</b>: a non-positive cluster size / partition size, an empty allocation map,
    /// or one that yields no clamped range at all, returns the full-copy plan.
    /// </para>
    /// <para>
    /// <b>Saturating arithmetic</b> throughout: corrupt cluster counts (or a partition offset
    /// near <see cref="long.MaxValue"/>) clamp instead of overflowing into negative values.
    /// </para>
    /// </remarks>
    public static UsedSpacePlan Plan(
        IReadOnlyList<ClusterRange> allocatedClusters,
        long clusterSizeBytes,
        long partitionSourceOffsetBytes,
        long partitionSizeBytes,
        long alignmentBytes = DefaultAlignmentBytes,
        int chunkSizeBytes = DefaultChunkSizeBytes)
    {
        // A negative size counts as 0, which produces a full-copy plan with one zero-length range.
        long total = Math.Max(0, partitionSizeBytes);
        // A non-positive chunk size falls back to 1 MiB.
        long chunk = chunkSizeBytes > 0 ? chunkSizeBytes : DefaultChunkSizeBytes;

        if (total == 0 || clusterSizeBytes <= 0 || allocatedClusters is null || allocatedClusters.Count == 0)
        {
            return FullCopy(total, chunk);
        }

        // 1. Byte ranges, clamped to [0, total).
        //
        //    Cluster range expansion uses SATURATING arithmetic: corrupt cluster counts
        //    must clamp to the partition, not wrap to a negative byte range.
        var byteRanges = new List<(long Start, long End)>(allocatedClusters.Count);
        foreach (ClusterRange ca in allocatedClusters)
        {
            // A range is skipped if it is empty or negative, or if its start in bytes would exceed
            // long.MaxValue.
            if (ca.ClusterCount <= 0 || ca.StartCluster < 0 || ca.StartCluster > long.MaxValue / clusterSizeBytes)
            {
                continue; // empty, or the start offset would overflow
            }

            long relStart = ca.StartCluster * clusterSizeBytes;
            // Count and end saturate at long.MaxValue and are then clamped to the partition below.
            long byteCount = ca.ClusterCount > long.MaxValue / clusterSizeBytes
                ? long.MaxValue
                : ca.ClusterCount * clusterSizeBytes;

            long relEnd = relStart > long.MaxValue - byteCount ? long.MaxValue : relStart + byteCount;

            // Both edges are clamped to [0, total], so a range lying wholly past the partition end
            // becomes empty and is dropped.
            long start = Math.Max(0, Math.Min(relStart, total));
            long end = Math.Max(0, Math.Min(relEnd, total));
            if (end > start)
            {
                // Ranges are kept in absolute disk bytes until step 3 so that alignment lands on
                // physical boundaries.
                byteRanges.Add((
                    SaturatingAdd(partitionSourceOffsetBytes, start),
                    SaturatingAdd(partitionSourceOffsetBytes, end)));
            }
        }

        if (byteRanges.Count == 0)
        {
            return FullCopy(total, chunk);
        }

        // 2. Align outward to the granularity, in ABSOLUTE space so the multiples coincide
        //    with physical cluster/sector edges. Both ends are clamped to the absolute
        //    partition bounds.
        if (alignmentBytes > 1)
        {
            long partitionEnd = SaturatingAdd(partitionSourceOffsetBytes, total);
            for (int i = 0; i < byteRanges.Count; i++)
            {
                (long start, long end) = byteRanges[i];
                // Example: with the partition at 1,048,576 and 4096-byte clusters, clusters 10 and
                // 11 cover absolute bytes 1,089,536 to 1,097,728. Aligned to 1 MiB they become
                // 1,048,576 to 2,097,152, capped at the partition end.
                long alignedStart = Math.Max(partitionSourceOffsetBytes, Math.Min(FloorTo(start, alignmentBytes), partitionEnd));
                long alignedEnd = Math.Max(partitionSourceOffsetBytes, Math.Min(CeilTo(end, alignmentBytes), partitionEnd));
                byteRanges[i] = (alignedStart, alignedEnd);
            }
        }

        // The merge below compares only with the last merged range, so input order must first be
        // made ascending.
        byteRanges.Sort(static (a, b) => a.Start.CompareTo(b.Start));

        // 3. Merge overlapping/adjacent ranges; convert absolute → partition-relative.
        var merged = new List<(long Start, long End)>(byteRanges.Count);
        foreach ((long start, long end) in byteRanges)
        {
            // Touching ranges merge as well as overlapping ones. For example, [0, 1 MiB) and [1
            // MiB, 2 MiB) become [0, 2 MiB).
            if (merged.Count > 0 && start <= merged[^1].End)
            {
                (long prevStart, long prevEnd) = merged[^1];
                merged[^1] = (prevStart, Math.Max(prevEnd, end));
            }
            else
            {
                merged.Add((start, end));
            }
        }

        var copyRanges = new List<ByteRange>(merged.Count);
        foreach ((long start, long end) in merged)
        {
            long relStart = start - partitionSourceOffsetBytes;
            long length = end - start;
            // After clamping, relStart is never negative. Math.Min keeps a saturated end inside
            // the partition.
            if (length > 0 && relStart >= 0 && relStart < total)
            {
                copyRanges.Add(new ByteRange(relStart, Math.Min(length, total - relStart)));
            }
        }

        if (copyRanges.Count == 0)
        {
            return FullCopy(total, chunk);
        }

        // 4. Gap as zero-fill regions = complement of copy ranges within [0, total), as
        //    partition-relative positions.
        var zero = new List<ByteRange>();
        // The zero-fill ranges are the complement of the copy ranges. For example, with a total of
        // 10 MiB and a copy range [1 MiB, 3 MiB), they are [0, 1 MiB) and [3 MiB, 10 MiB).
        long cursor = 0;
        foreach (ByteRange r in copyRanges)
        {
            if (r.Offset > cursor)
            {
                zero.Add(new ByteRange(cursor, r.Offset - cursor));
            }
            // The merged ranges are disjoint and ascending, so the cursor only moves forward.
            cursor = Math.Max(cursor, r.End);
        }

        if (cursor < total)
        {
            zero.Add(new ByteRange(cursor, total - cursor));
        }

        return new UsedSpacePlan
        {
            IsFullCopy = false,
            CopyRanges = copyRanges,
            ZeroFillRanges = zero,
            UsedBytes = copyRanges.Sum(r => r.Length),
            ZeroFillBytes = zero.Sum(r => r.Length),
            TotalBytes = total,
            ChunkSizeBytes = chunk,
        };
    }

    /// <summary>The whole-partition copy degradation (shared by every fallback path).</summary>
    private static UsedSpacePlan FullCopy(long total, long chunk) => new()
    {
        IsFullCopy = true,
        CopyRanges = new[] { new ByteRange(0, total) },
        ZeroFillRanges = [],
        UsedBytes = total,
        ZeroFillBytes = 0,
        TotalBytes = total,
        ChunkSizeBytes = chunk,
    };

    /// <summary>
    /// Saturating <see langword="long"/> addition: clamps to <see cref="long.MaxValue"/>
    /// instead of wrapping. Operands the caller proves non-negative.
    /// </summary>
    private static long SaturatingAdd(long a, long b) => a <= long.MaxValue - b ? a + b : long.MaxValue;

    /// <summary>Rounds <paramref name="value"/> DOWN to a multiple of a positive <paramref name="alignment"/>.</summary>
    private static long FloorTo(long value, long alignment) => value - EuclideanRemainder(value, alignment);

    /// <summary>Rounds <paramref name="value"/> UP to a multiple of a positive <paramref name="alignment"/>, saturating on overflow.</summary>
    private static long CeilTo(long value, long alignment)
    {
        long r = EuclideanRemainder(value, alignment);
        // A value already on a multiple is returned unchanged, not pushed to the next multiple.
        return r == 0 ? value : SaturatingAdd(value, alignment - r);
    }

    /// <summary>Remainder in <c>[0, alignment)</c> for a positive <paramref name="alignment"/> — also for a negative <paramref name="value"/>, unlike C#'s truncation-toward-zero <c>%</c>.</summary>
    private static long EuclideanRemainder(long value, long alignment)
    {
        long remainder = value % alignment; // truncation-toward-zero; (-7) % 3 == -1
        return remainder < 0 ? remainder + alignment : remainder; // (-7) → 2
    }
}
