/*
 * Describes the inputs and outputs of the partition copy and verification stages. A RawCopyRequest
 * gathers CopySegments, each pairing a planned partition with where to read it from and optional
 * fallback paths, together with a buffer size and a copy mode. RawCopyProgress records report
 * throughput and percentages while copying runs. RawCopyResult and CopyVerificationResult
 * summarize bytes copied and zero-filled, fallback counts, per-partition comparison outcomes and
 * warnings.
 */
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Configuration;

namespace PrivaVex.Migration.Models;

/// <summary>
/// A half-open byte span: End is one past the last byte, so Offset 4096 and Length 8192 give End
/// 12288. A zero or negative Length counts as empty.
/// </summary>
public readonly record struct ByteRange(long Offset, long Length)
{
    public long End => Offset + Length;
    public bool IsEmpty => Length <= 0;
}

public sealed class CopySegment
{
    public required PlannedPartition Partition { get; init; }
    public required string SourceDevicePath { get; init; }
    public long SourceOriginOffset { get; init; }
    /// <summary>
    /// Defaults to long.MaxValue when the caller gives no bound on how much the source can supply.
    /// </summary>
    public long SourceAvailableBytes { get; init; } = long.MaxValue;
    public bool IsShadow { get; init; }
    public string? VolumeDevicePath { get; init; }
    public string? FallbackSourcePath { get; init; }
    public string? FallbackTargetRoot { get; init; }
    public bool AllowFileLevelFallback { get; init; }

    // NTFS used ranges within the partition, in bytes.
    // Null preserves the established full-extent behavior.
    public IReadOnlyList<ByteRange>? WrittenRanges { get; set; }
}

public sealed class RawCopyRequest
{
    public required MigrationPlan Plan { get; init; }
    public required string TargetDevicePath { get; init; }
    public required IReadOnlyList<CopySegment> Segments { get; init; }
    /// <summary>
    /// One MiB (1,048,576 bytes) unless the caller sets another size.
    /// </summary>
    public int BufferSize { get; init; } = 1024 * 1024;
    public MigrationCopyMode CopyMode { get; init; } = MigrationCopyMode.SectorBySector;
}

public sealed record RawCopyProgress
{
    public int PartitionOrder { get; init; }
    public int PartitionCount { get; init; }
    public long BytesCopied { get; init; }
    public long TotalBytes { get; init; }
    public double OverallPercent { get; init; }
    public double CurrentPartPercent { get; init; }
    public double MegabytesPerSecond { get; init; }
    public TimeSpan? Remaining { get; init; }
    public bool IsUsedSpace { get; init; }
}

public sealed class RawCopyResult
{
    public long BytesCopied { get; init; }
    public bool UsedFileLevelFallback { get; init; }
    public long BytesZeroFilled { get; init; }
    public int UsedSpacePartitionCount { get; init; }
    public int FullExtentFallbackPartitionCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed class PartitionVerification
{
    public int PartitionOrder { get; init; }
    public bool Verified { get; init; }
    public long ComparedBytes { get; init; }
    /// <summary>
    /// Nullable, so a verification record need not carry a mismatch position.
    /// </summary>
    public long? FirstMismatchOffset { get; init; }
}

public sealed class CopyVerificationResult
{
    public CloneVerifyMode Mode { get; init; }
    public bool Success { get; init; }
    public IReadOnlyList<PartitionVerification> Partitions { get; init; } = Array.Empty<PartitionVerification>();
    public bool ChkdskRan { get; init; }
    public bool ChkdskPassed { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
