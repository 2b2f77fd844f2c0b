/*
 * Checks a finished partition copy by reading byte ranges from each source device and from the
 * target device and comparing them. VerifyAsync walks the copy segments in order. For each one,
 * VerifySegment gets the source ranges to check from Ranges, maps each source offset onto the
 * target through the migration plan, and stops at the first chunk that differs. Source devices are
 * opened once per distinct path and cached for the whole pass, and they are disposed along with
 * the target when it ends. An optional chkdsk run on the target letter follows the byte
 * comparison, and both results feed the single Success flag.
 */
using System.Globalization;
using System.IO;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Post-copy verification. SizeCheck mode compares the first and last 8 MB of
/// each partition's written ranges; Full mode compares every written range. The optional
/// <c>chkdsk</c> pass counts only a zero exit code as a pass.
/// </summary>
public sealed class CopyVerifier : ICopyVerifier
{
    /// <summary>Bytes compared at each end of a partition in quick verification.</summary>
    public const long SampleBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Largest chunk read from each side per comparison; the int cast in VerifySegment depends on a
    /// chunk never being larger than this.
    /// </summary>
    private const int CompareBufferSize = 1024 * 1024;
    /// <summary>
    /// chkdsk scans the whole target volume, so its run is allowed up to two hours.
    /// </summary>
    private static readonly TimeSpan ChkdskTimeout = TimeSpan.FromHours(2);

    /// <summary>
    /// Opens a device path and returns null when it cannot; OpenTarget and OpenCached turn a null
    /// into an IOException, and both call it with false as the second argument.
    /// </summary>
    private readonly Func<string, bool, IRawDevice?> _deviceFactory;
    private readonly Func<ProcessRunner> _runnerFactory;

    /// <summary>Initializes a verifier over the real device and process surfaces.</summary>
    public CopyVerifier()
        : this(Win32RawDevice.TryOpen, () => new ProcessRunner("migration-verify"))
    {
    }

    /// <summary>Initializes a verifier with injectable device and process factories (unit-tested).</summary>
    public CopyVerifier(Func<string, bool, IRawDevice?> deviceFactory, Func<ProcessRunner> runnerFactory)
    {
        _deviceFactory = deviceFactory ?? throw new ArgumentNullException(nameof(deviceFactory));
        _runnerFactory = runnerFactory ?? throw new ArgumentNullException(nameof(runnerFactory));
    }

    /// <inheritdoc />
    public async Task<CopyVerificationResult> VerifyAsync(
        MigrationPlan plan,
        IReadOnlyList<CopySegment> segments,
        string targetDevicePath,
        CloneVerifyMode mode,
        char? targetLetter = null,
        bool runChkdsk = false,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(segments);

        var results = new List<PartitionVerification>(segments.Count);
        var warnings = new List<string>();
        // Starts true and is only ever cleared, so with mode None or no segments the result
        // reports success with no partition entries, unless chkdsk then fails.
        var success = true;

        if (mode != CloneVerifyMode.None && segments.Count > 0)
        {
            using var target = OpenTarget(targetDevicePath);
            // Keyed case-insensitively so segments whose paths differ only in letter case share
            // one open device; the finally block disposes every entry even if a comparison throws.
            var sources = new Dictionary<string, IRawDevice>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var segment in segments)
                {
                    ct.ThrowIfCancellationRequested();
                    var verified = VerifySegment(plan, segment, target, sources, mode, ct);
                    results.Add(verified);
                    // One mismatched partition makes the whole verification fail, but the loop
                    // still checks the remaining segments.
                    success &= verified.Verified;
                    // With 4 segments the reported percentages are 25, 50, 75 and 100, one for
                    // each finished segment.
                    progress?.Report(new MigrationProgress
                    {
                        Phase = MigrationPhase.Verify,
                        Message = "Verified partition " + segment.Partition.PartitionNumber
                            .ToString(CultureInfo.InvariantCulture) + ".",
                        OverallPercent = results.Count * 100.0 / segments.Count,
                        PartitionOrder = segment.Partition.Order,
                        PartitionCount = segments.Count
                    });
                }
            }
            finally
            {
                foreach (var device in sources.Values)
                {
                    device.Dispose();
                }
            }
        }

        var chkdskRan = false;
        var chkdskPassed = false;
        if (runChkdsk)
        {
            // Without a letter, chkdsk has no volume to check, so the request is dropped with a
            // warning and does not change Success.
            if (targetLetter is null)
            {
                warnings.Add("chkdsk was requested but no target drive letter is available; it was skipped.");
            }
            else
            {
                (chkdskRan, chkdskPassed, var warning) = await RunChkdskAsync(targetLetter.Value, ct)
                    .ConfigureAwait(false);
                if (warning is not null)
                {
                    warnings.Add(warning);
                }

                // A chkdsk that did not run leaves Success unchanged; one that ran must have
                // passed.
                success &= !chkdskRan || chkdskPassed;
            }
        }

        return new CopyVerificationResult
        {
            Mode = mode,
            Success = success,
            Partitions = results,
            ChkdskRan = chkdskRan,
            ChkdskPassed = chkdskPassed,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Compares one segment chunk by chunk and returns the first source offset where the copies
    /// differ, or null when all requested ranges match. ComparedBytes counts only matching chunks,
    /// so after a mismatch it shows how far the comparison got.
    /// </summary>
    private PartitionVerification VerifySegment(
        MigrationPlan plan,
        CopySegment segment,
        IRawDevice target,
        Dictionary<string, IRawDevice> sources,
        CloneVerifyMode mode,
        CancellationToken ct)
    {
        var partition = segment.Partition;
        var source = OpenCached(segment.SourceDevicePath, sources);
        var sourceBuffer = new byte[CompareBufferSize];
        var targetBuffer = new byte[CompareBufferSize];
        long comparedBytes = 0;
        long? mismatch = null;

        foreach (var (sourceOffset, length) in Ranges(segment, mode))
        {
            var position = sourceOffset;
            var end = sourceOffset + length;
            while (position < end)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = (int)Math.Min(CompareBufferSize, end - position);
                // Positions are absolute source-disk offsets; subtracting SourceOriginOffset turns
                // them into offsets on the opened source device.
                var sourceRead = source.Read(position - segment.SourceOriginOffset, sourceBuffer, chunk);
                // A short read would leave bytes from the previous chunk in the buffer, so the
                // unread tail is zeroed before the comparison.
                if (sourceRead < chunk)
                {
                    Array.Clear(sourceBuffer, sourceRead, chunk - sourceRead);
                }

                // A source offset that the plan cannot place on the target is reported as a
                // mismatch at that offset.
                if (!plan.TryMapSourceOffset(position, out var targetOffset))
                {
                    mismatch = position;
                    break;
                }

                var targetRead = target.Read(targetOffset, targetBuffer, chunk);
                if (targetRead < chunk)
                {
                    Array.Clear(targetBuffer, targetRead, chunk - targetRead);
                }

                if (!sourceBuffer.AsSpan(0, chunk).SequenceEqual(targetBuffer.AsSpan(0, chunk)))
                {
                    mismatch = position;
                    break;
                }

                position += chunk;
                comparedBytes += chunk;
            }

            // Stops checking further ranges once a mismatch is found, so only the first differing
            // offset is reported.
            if (mismatch is not null)
            {
                break;
            }
        }

        return new PartitionVerification
        {
            PartitionOrder = partition.Order,
            Verified = mismatch is null,
            ComparedBytes = comparedBytes,
            FirstMismatchOffset = mismatch
        };
    }

    /// <summary>
    /// Yields absolute source ranges to compare. Written ranges are relative to the partition
    /// start, so they are shifted by SourceOffsetBytes, and empty ones are skipped. Full mode, or
    /// any partition of 16 MiB or less, checks everything; otherwise only the parts inside the
    /// first and last SampleBytes are kept.
    /// </summary>
    private static IEnumerable<(long SourceOffset, long Length)> Ranges(CopySegment segment, CloneVerifyMode mode)
    {
        var partition = segment.Partition;
        var used = segment.WrittenRanges;
        if (used is { Count: > 0 })
        {
            if (mode == CloneVerifyMode.Full || partition.SourceSizeBytes <= SampleBytes * 2)
            {
                foreach (var range in used)
                {
                    if (!range.IsEmpty)
                    {
                        yield return (partition.SourceOffsetBytes + range.Offset, range.Length);
                    }
                }
            }
            else
            {
                // For a partition at 1 MiB whose SourceEndBytes is 101 MiB, the head window is 1
                // to 9 MiB and the tail window is 93 to 101 MiB; a written range covering 5 to 95
                // MiB yields (5 MiB, 4 MiB) and (93 MiB, 2 MiB).
                var sampleStart = partition.SourceOffsetBytes;
                var sampleEnd = sampleStart + SampleBytes;
                var tailStart = partition.SourceEndBytes - SampleBytes;
                var tailEnd = partition.SourceEndBytes;
                foreach (var range in used)
                {
                    if (range.IsEmpty)
                    {
                        continue;
                    }

                    var start = partition.SourceOffsetBytes + range.Offset;
                    var end = start + range.Length;
                    if (start < sampleEnd && end > sampleStart)
                    {
                        var s = Math.Max(start, sampleStart);
                        yield return (s, Math.Min(end, sampleEnd) - s);
                    }

                    if (start < tailEnd && end > tailStart)
                    {
                        var s = Math.Max(start, tailStart);
                        yield return (s, Math.Min(end, tailEnd) - s);
                    }
                }
            }
        }
        else if (mode == CloneVerifyMode.Full || partition.SourceSizeBytes <= SampleBytes * 2)
        {
            yield return (partition.SourceOffsetBytes, partition.SourceSizeBytes);
        }
        else
        {
            yield return (partition.SourceOffsetBytes, SampleBytes);
            yield return (partition.SourceEndBytes - SampleBytes, SampleBytes);
        }
    }

    /// <summary>
    /// Every call reports Ran as true. Only exit code zero counts as a pass, and any other exit
    /// code produces a warning that names the drive and the code.
    /// </summary>
    private async Task<(bool Ran, bool Passed, string? Warning)> RunChkdskAsync(char letter, CancellationToken ct)
    {
        var drive = char.ToUpperInvariant(letter) + ":";
        using var runner = _runnerFactory();
        var result = await runner.RunAsync("chkdsk", drive, ChkdskTimeout, ct)
            .ConfigureAwait(false);
        var passed = result.ExitCode == 0;
        return (true, passed, passed
            ? null
            : "chkdsk " + drive + " exited " + result.ExitCode.ToString(CultureInfo.InvariantCulture)
              + "; the volume may have issues. Verify-only chkdsk never repairs (OBLAVIO-S-302).");
    }

    private IRawDevice OpenTarget(string devicePath)
        => _deviceFactory(devicePath, false)
           ?? throw new IOException("The target device " + devicePath + " could not be opened for verification.");

    /// <summary>
    /// Returns the cached device for the path, or opens and stores it on first use; the cache then
    /// owns it, and VerifyAsync disposes it at the end of the pass.
    /// </summary>
    private IRawDevice OpenCached(string devicePath, Dictionary<string, IRawDevice> cache)
    {
        if (cache.TryGetValue(devicePath, out var device))
        {
            return device;
        }

        device = _deviceFactory(devicePath, false)
                 ?? throw new IOException("The source device " + devicePath + " could not be opened for verification.");
        cache[devicePath] = device;
        return device;
    }
}
