/*
 * Tests how a volume allocation bitmap becomes cluster ranges, and how those ranges become
 * partition-relative byte ranges. Used space is rounded out to whole mebibytes and copied, the
 * rest is zero-filled, and an empty map or zero cluster size falls back to copying the whole
 * partition.
 */
using PrivaVex.Migration.Models;
using PrivaVex.Migration.Services;
using Xunit;
using static PrivaVex.Tests.Migration.TestDisks;

namespace PrivaVex.Tests.Migration;

public sealed class UsedSpaceTests
{
    [Fact]
    public void ParseAllocatedRanges_ReadsLsbFirstRunsUpToTheClusterCount()
    {
        // Clusters 1-2, then 8-16; the stray bits past cluster 20 are ignored.
        byte[] bitmap = [0b0000_0110, 0xFF, 0b1110_0001];

        // Bits are read least significant first. The first byte gives clusters 1 and 2, the second
        // gives 8 to 15, and bit 0 of the third gives 16, so the ranges are (start 1, count 2) and
        // (8, 9). Only 2 bytes cannot hold 20 clusters, so the parse returns null.
        Assert.Equal([new ClusterRange(1, 2), new ClusterRange(8, 9)], VolumeBitmapReader.ParseAllocatedRanges(bitmap, 3, 20));
        Assert.Null(VolumeBitmapReader.ParseAllocatedRanges(bitmap, 2, 20));
    }

    [Fact]
    public void Plan_AlignsUsedClustersToWholeMebibytesAndZeroFillsTheRest()
    {
        // 4 KiB clusters: cluster 0, and clusters 600-609 (2,400-2,440 KiB into the partition).
        var bitmap = new byte[320];
        // 320 bytes are 2,560 clusters of 4 KiB, which is exactly the 10 MiB partition. Byte 75
        // covers clusters 600 to 607, and 0x03 in byte 76 adds 608 and 609.
        bitmap[0] = 0x01;
        bitmap[75] = 0xFF;
        bitmap[76] = 0x03;
        IReadOnlyList<ClusterRange> used = VolumeBitmapReader.ParseAllocatedRanges(bitmap, bitmap.Length, 2560)!;

        UsedSpacePlan plan = UsedSpacePlanner.Plan(used, 4096, partitionSourceOffsetBytes: MiB, partitionSizeBytes: 10 * MiB);

        Assert.False(plan.IsFullCopy);
        // Cluster 0 lies in mebibyte 0. Clusters 600 to 609 span bytes 2,457,600 to 2,498,560,
        // inside mebibyte 2. Ranges are relative to the partition, so they start at 0 even though
        // the partition sits at 1 MiB.
        Assert.Equal([new ByteRange(0, MiB), new ByteRange(2 * MiB, MiB)], plan.CopyRanges);
        Assert.Equal([new ByteRange(MiB, MiB), new ByteRange(3 * MiB, 7 * MiB)], plan.ZeroFillRanges);
        Assert.Equal((2 * MiB, 8 * MiB), (plan.UsedBytes, plan.ZeroFillBytes));
    }

    [Theory]
    [InlineData(0, 4096)]
    [InlineData(1, 0)]
    public void Plan_NoMapOrNoClusterSize_FallsBackToTheFullPartition(int ranges, long clusterSize)
    {
        // Either no ranges (0) or one range together with a zero cluster size.
        ClusterRange[] used = Enumerable.Repeat(new ClusterRange(0, 1), ranges).ToArray();

        UsedSpacePlan plan = UsedSpacePlanner.Plan(used, clusterSize, MiB, 3 * MiB);

        Assert.True(plan.IsFullCopy);
        Assert.Equal([new ByteRange(0, 3 * MiB)], plan.CopyRanges);
    }
}
