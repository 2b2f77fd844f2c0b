using System.Diagnostics;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Copies each <see cref="CopySegment"/> from its source device to the target disk. A source-disk
/// offset <c>p</c> is read at device offset <c>p - SourceOriginOffset</c> and written where
/// <see cref="MigrationPlan.TryMapSourceOffset"/> places it, the convention
/// <see cref="CopyVerifier"/> reads back. In used-space mode only the allocated ranges from the
/// volume bitmap are copied; a partition without a readable bitmap is copied full-extent.
/// Bytes the source cannot supply are written as zeros.
/// </summary>
public sealed class RawVolumeCopier : IRawVolumeCopier
{
    /// <summary>Shortest interval between two progress reports within a partition.</summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    private readonly Func<string, bool, IRawDevice?> _deviceFactory;

    /// <summary>Initializes a copier over the real devices.</summary>
    public RawVolumeCopier()
    {
        // The bool asks for write access. The target is opened with true and each source with
        // false.
        _deviceFactory = Win32RawDevice.TryOpen;
    }

    /// <inheritdoc />
    public Task<RawCopyResult> CopyAsync(
        RawCopyRequest request,
        IProgress<RawCopyProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The copy is long synchronous device I/O, so it runs off the caller's thread.
        return Task.Run(() => Copy(request, progress, ct), ct);
    }

    private RawCopyResult Copy(RawCopyRequest request, IProgress<RawCopyProgress>? progress, CancellationToken ct)
    {
        bool usedSpace = request.CopyMode == MigrationCopyMode.UsedSpaceOnly;
        int usedSpaceCount = 0;
        int fallbackCount = 0;

        // Every segment's ranges are planned first, so progress knows the total from the start.
        var work = new List<(CopySegment Segment, IReadOnlyList<ByteRange> Ranges)>(request.Segments.Count);
        foreach (CopySegment segment in request.Segments)
        {
            PlannedPartition partition = segment.Partition;
            // Ranges are relative to the partition start, so a full copy is the single range (0,
            // SourceSizeBytes).
            IReadOnlyList<ByteRange> full = [new ByteRange(0, partition.SourceSizeBytes)];
            if (!usedSpace)
            {
                work.Add((segment, full));
                continue;
            }

            VolumeBitmapSnapshot? bitmap = VolumeBitmapReader.TryRead(segment.VolumeDevicePath);
            UsedSpacePlan? plan = bitmap is null
                ? null
                : UsedSpacePlanner.Plan(bitmap.AllocatedRanges, bitmap.ClusterSizeBytes,
                    partition.SourceOffsetBytes, partition.SourceSizeBytes);
            // A missing bitmap and a plan that covers everything both count as fallbacks and copy
            // the full extent.
            if (plan is null || plan.IsFullCopy)
            {
                fallbackCount++;
                work.Add((segment, full));
                continue;
            }

            usedSpaceCount++;
            // Only used-space segments get WrittenRanges set here. Full-extent segments keep what
            // they already had.
            segment.WrittenRanges = plan.CopyRanges;
            work.Add((segment, plan.CopyRanges));
        }

        // Math.Max keeps a negative length from shrinking the total. The copy loop already skips
        // such a range, because position < end is false.
        long totalBytes = work.Sum(w => w.Ranges.Sum(r => Math.Max(0, r.Length)));
        long done = 0;
        long copied = 0;
        long zeroFilled = 0;
        // The buffer is at least 4096 bytes, even when BufferSize is zero or smaller.
        var buffer = new byte[Math.Max(4096, request.BufferSize)];
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;

        using IRawDevice target = _deviceFactory(request.TargetDevicePath, true)
            ?? throw new IOException("The target device " + request.TargetDevicePath + " could not be opened for writing.");
        // Several partitions on one device share one handle, keyed by path regardless of case. The
        // finally block disposes these handles, while the target is disposed by its using.
        var sources = new Dictionary<string, IRawDevice>(StringComparer.OrdinalIgnoreCase);
        try
        {
            for (int index = 0; index < work.Count; index++)
            {
                (CopySegment segment, IReadOnlyList<ByteRange> ranges) = work[index];
                PlannedPartition partition = segment.Partition;
                IRawDevice source = OpenSource(segment.SourceDevicePath, sources);
                long segmentTotal = ranges.Sum(r => Math.Max(0, r.Length));
                long segmentDone = 0;

                foreach (ByteRange range in ranges)
                {
                    // position is an absolute source-disk offset. For example, a partition at 1
                    // MiB with range offset 8192 starts at 1,056,768.
                    long position = partition.SourceOffsetBytes + range.Offset;
                    long end = position + range.Length;
                    while (position < end)
                    {
                        // Cancellation is checked on every chunk. The token given to Task.Run only
                        // stops a copy that has not started yet.
                        ct.ThrowIfCancellationRequested();
                        int chunk = (int)Math.Min(buffer.Length, end - position);
                        long deviceOffset = position - segment.SourceOriginOffset;
                        // When the device holds fewer bytes than the range needs, the read is
                        // capped at SourceAvailableBytes. At or past that end nothing is read.
                        long available = Math.Max(0, segment.SourceAvailableBytes - deviceOffset);
                        int read = available <= 0 ? 0 : source.Read(deviceOffset, buffer, (int)Math.Min(chunk, available));
                        if (read < chunk)
                        {
                            // Without this clear, stale bytes from the previous chunk would be
                            // written. For example, chunk 65536 and read 40960 zero-fill 24576
                            // bytes.
                            Array.Clear(buffer, read, chunk - read);
                            zeroFilled += chunk - read;
                        }

                        // Each chunk start must map to the target. If it does not, the whole copy
                        // aborts with the target partly written.
                        if (!request.Plan.TryMapSourceOffset(position, out long targetOffset))
                        {
                            throw new InvalidOperationException("Source offset " + position + " has no place on the target disk.");
                        }

                        target.Write(targetOffset, buffer, chunk);
                        // copied counts only bytes read from the source. done also includes the
                        // zero-filled bytes.
                        copied += read;
                        position += chunk;
                        segmentDone += chunk;
                        done += chunk;

                        if (clock.Elapsed - lastReport >= ProgressInterval)
                        {
                            lastReport = clock.Elapsed;
                            progress?.Report(BuildProgress(index, work.Count, done, totalBytes, segmentDone, segmentTotal, clock.Elapsed, usedSpace));
                        }
                    }
                }

                // This report is not throttled, so every partition ends with a report at its final
                // byte counts.
                progress?.Report(BuildProgress(index, work.Count, done, totalBytes, segmentDone, segmentTotal, clock.Elapsed, usedSpace));
            }
        }
        finally
        {
            foreach (IRawDevice device in sources.Values)
            {
                device.Dispose();
            }
        }

        return new RawCopyResult
        {
            BytesCopied = copied,
            BytesZeroFilled = zeroFilled,
            UsedSpacePartitionCount = usedSpaceCount,
            FullExtentFallbackPartitionCount = fallbackCount,
        };
    }

    private static RawCopyProgress BuildProgress(int index, int count, long done, long total,
        long segmentDone, long segmentTotal, TimeSpan elapsed, bool usedSpace)
    {
        double seconds = elapsed.TotalSeconds;
        // Remaining stays null until any time has passed and a rate is known.
        double bytesPerSecond = seconds > 0 ? done / seconds : 0;
        return new RawCopyProgress
        {
            PartitionOrder = index + 1,
            PartitionCount = count,
            BytesCopied = done,
            TotalBytes = total,
            OverallPercent = total > 0 ? done * 100.0 / total : 100,
            CurrentPartPercent = segmentTotal > 0 ? segmentDone * 100.0 / segmentTotal : 100,
            MegabytesPerSecond = bytesPerSecond / (1024 * 1024),
            Remaining = bytesPerSecond > 0 ? TimeSpan.FromSeconds((total - done) / bytesPerSecond) : null,
            IsUsedSpace = usedSpace,
        };
    }

    private IRawDevice OpenSource(string devicePath, Dictionary<string, IRawDevice> cache)
    {
        if (cache.TryGetValue(devicePath, out IRawDevice? device))
        {
            return device;
        }

        device = _deviceFactory(devicePath, false)
            ?? throw new IOException("The source device " + devicePath + " could not be opened for reading.");
        cache[devicePath] = device;
        return device;
    }
}
