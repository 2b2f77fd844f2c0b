/*
 * Exercises the raw partition copier and the copy verifier against image files in a fresh
 * temporary folder: an 8 MiB random source and a 16 MiB target. The plan maps the GPT test disk
 * onto a 16 MiB GPT disk. Each test builds one copy segment per partition, copies with
 * RawVolumeCopier, then passes the same plan and segments to CopyVerifier and checks byte counts,
 * placement and progress. xUnit creates a new instance for every test, so each test gets its own
 * files, and Dispose removes the folder.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Migration.Models;
using PrivaVex.Migration.Services;
using Xunit;
using static PrivaVex.Tests.Migration.TestDisks;

namespace PrivaVex.Tests.Migration;

/// <summary>Copies and verifies between image files the way MigrationExecutor drives the services.</summary>
public sealed class RawCopyTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("privavex-clone").FullName;
    private readonly MigrationPlan _plan;
    private readonly string _sourcePath;
    private readonly string _targetPath;
    /// <summary>
    /// 8 MiB equals the GptSource disk size, so every source partition (1 to 6 MiB) lies inside the
    /// image.
    /// </summary>
    private readonly byte[] _source = new byte[8 * MiB];

    public RawCopyTests()
    {
        // A fixed seed makes the source bytes the same on every run, so a failed byte comparison
        // can be reproduced.
        new Random(6).NextBytes(_source);
        _sourcePath = Path.Combine(_folder, "source.img");
        _targetPath = Path.Combine(_folder, "target.img");
        File.WriteAllBytes(_sourcePath, _source);
        // The target image must match the 16 MiB target disk in the plan, because partitions are
        // written at the target offsets the planner picked.
        File.WriteAllBytes(_targetPath, new byte[16 * MiB]);
        _plan = LayoutPlanner.Plan(GptSource(), Disk(1, 16, PartitionStyle.Gpt));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SectorCopy_PlacesEachPartitionAtItsTargetOffset_AndVerifies()
    {
        List<CopySegment> segments = DiskSegments();
        var progress = new List<RawCopyProgress>();

        RawCopyResult copy = await new RawVolumeCopier().CopyAsync(Request(segments, MigrationCopyMode.SectorBySector), new SyncProgress<RawCopyProgress>(progress.Add));
        CopyVerificationResult verify = await Verifier().VerifyAsync(_plan, segments, _targetPath, CloneVerifyMode.Full);

        // 5 MiB is ESP 1 + MSR 1 + Windows 2 + recovery 1. Nothing is zero-filled, because every
        // segment reads its full extent from the source file.
        Assert.Equal((5 * MiB, 0L), (copy.BytesCopied, copy.BytesZeroFilled));
        // Windows moved from 3 MiB on the source to 4 MiB on the target.
        Assert.Equal(_source.AsSpan(3 * (int)MiB, 2 * (int)MiB).ToArray(), File.ReadAllBytes(_targetPath).AsSpan(4 * (int)MiB, 2 * (int)MiB).ToArray());
        Assert.True(verify.Success);
        Assert.Equal(5 * MiB, verify.Partitions.Sum(p => p.ComparedBytes));
        // With four partitions, the last report must show partition 4 of 4 at 100 percent.
        // SyncProgress guarantees the list is complete when CopyAsync returns.
        Assert.Equal((4, 4, 100.0), (progress[^1].PartitionOrder, progress[^1].PartitionCount, progress[^1].OverallPercent));
    }

    [Fact]
    public async Task UsedSpaceCopy_WithoutABitmap_CopiesFullExtent_AndVerifyFindsALaterChange()
    {
        List<CopySegment> segments = DiskSegments();

        RawCopyResult copy = await new RawVolumeCopier().CopyAsync(Request(segments, MigrationCopyMode.UsedSpaceOnly));
        using (var target = new FileStream(_targetPath, FileMode.Open))
        {
            // Target offset 4 MiB + 12345 holds source byte 3 MiB + 12345, because Windows moved
            // by 1 MiB. Writing its bitwise complement makes the byte differ whatever its value.
            target.Position = 4 * MiB + 12345;
            target.WriteByte((byte)~_source[3 * MiB + 12345]);
        }

        CopyVerificationResult verify = await Verifier().VerifyAsync(_plan, segments, _targetPath, CloneVerifyMode.Full);

        Assert.Equal((0, 4), (copy.UsedSpacePartitionCount, copy.FullExtentFallbackPartitionCount));
        // When a partition falls back to its full extent, no WrittenRanges list is recorded for
        // any segment.
        Assert.All(segments, s => Assert.Null(s.WrittenRanges));
        Assert.False(verify.Success);
        // Only Windows holds the changed byte, so the other three partitions still verify. A
        // ComparedBytes of 0 means the differing chunk is the first one compared for that
        // partition.
        PartitionVerification windows = verify.Partitions.Single(p => !p.Verified);
        // The mismatch is reported at the source-disk offset of the first differing chunk.
        Assert.Equal((3 * MiB, 0L), (windows.FirstMismatchOffset, windows.ComparedBytes));
    }

    [Fact]
    public async Task ShadowSegment_ReadsFromThePartitionOrigin_AndZeroFillsPastItsEnd()
    {
        // A shadow device holds only the Windows partition, here cut 1 MiB short.
        string shadowPath = Path.Combine(_folder, "shadow.img");
        // The shadow image is the first 1 MiB of Windows' 2 MiB, taken from source offset 3 MiB.
        File.WriteAllBytes(shadowPath, _source.AsSpan(3 * (int)MiB, (int)MiB).ToArray());
        // Filling the target with 0xFF makes any zero fill visible, since untouched bytes stay
        // 0xFF.
        File.WriteAllBytes(_targetPath, Enumerable.Repeat((byte)0xFF, 16 * (int)MiB).ToArray());
        PlannedPartition windows = _plan.Partitions.Single(p => p.Kind == PartitionKind.Windows);
        // SourceOriginOffset is Windows' source offset, so partition offset 3 MiB is read from
        // shadow offset 0 rather than 3 MiB.
        var segments = new List<CopySegment>
        {
            new() { Partition = windows, SourceDevicePath = shadowPath, SourceOriginOffset = windows.SourceOffsetBytes, IsShadow = true },
        };

        RawCopyResult copy = await new RawVolumeCopier().CopyAsync(Request(segments, MigrationCopyMode.SectorBySector));
        // The check uses SizeCheck rather than Full, because the zero-filled half cannot match the
        // source bytes.
        CopyVerificationResult verify = await Verifier().VerifyAsync(_plan, segments, _targetPath, CloneVerifyMode.SizeCheck);

        // 1 MiB is read from the shadow, and the remaining 1 MiB of the 2 MiB partition is
        // zero-filled.
        Assert.Equal((MiB, MiB), (copy.BytesCopied, copy.BytesZeroFilled));
        Assert.True(verify.Success);
        // Target 5 to 6 MiB is the second half of Windows, which starts at 4 MiB on the target.
        Assert.All(File.ReadAllBytes(_targetPath).AsSpan(5 * (int)MiB, (int)MiB).ToArray(), b => Assert.Equal(0, b));
    }

    [Fact]
    public async Task MissingTarget_FailsTheCopy()
    {
        RawCopyRequest request = Request(DiskSegments(), MigrationCopyMode.SectorBySector);

        // Only Plan, Segments and a path that does not exist are set. CopyMode and BufferSize keep
        // their defaults, and the copy must throw IOException rather than report a failure result.
        await Assert.ThrowsAsync<IOException>(() => new RawVolumeCopier().CopyAsync(new RawCopyRequest
        {
            Plan = request.Plan, Segments = request.Segments, TargetDevicePath = Path.Combine(_folder, "missing.img"),
        }));
    }

    /// <summary>One segment per planned partition read from the whole source disk, origin 0.</summary>
    private List<CopySegment> DiskSegments()
        => _plan.Partitions.Select(p => new CopySegment { Partition = p, SourceDevicePath = _sourcePath }).ToList();

    /// <summary>
    /// A 256 KiB buffer is smaller than every partition, so each partition takes more than one
    /// buffer.
    /// </summary>
    private RawCopyRequest Request(List<CopySegment> segments, MigrationCopyMode mode)
        => new() { Plan = _plan, TargetDevicePath = _targetPath, Segments = segments, CopyMode = mode, BufferSize = 256 * 1024 };

    /// <summary>
    /// A new verifier is built for each use, with the raw device opener and a factory for a named
    /// process runner.
    /// </summary>
    private static CopyVerifier Verifier() => new(Win32RawDevice.TryOpen, () => new ProcessRunner("test-verify"));

    /// <summary>Reports on the calling thread, so every update is seen before the copy returns.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the callback directly, unlike Progress&lt;T&gt;, which posts through the captured
        /// SynchronizationContext and may run after the copy has returned.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
