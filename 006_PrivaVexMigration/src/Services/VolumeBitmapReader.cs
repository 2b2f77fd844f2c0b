/*
 * Reads which clusters of an NTFS volume are in use and turns the allocation bitmap into runs of
 * allocated clusters. TryRead opens the volume device, queries NTFS volume data for the total
 * cluster count and the bytes per cluster, sizes a bitmap request from those values, fetches the
 * bitmap from cluster 0 and passes the bits to ParseAllocatedRanges. A failed call, an
 * out-of-range value, a short buffer or any exception yields null, never a partial snapshot.
 * ParseAllocatedRanges needs no device, so raw bitmaps can be parsed on their own.
 */
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.Migration.Services;

/// <summary>
/// EndCluster is exclusive: StartCluster 10 with ClusterCount 3 covers clusters 10, 11 and 12 and
/// ends at 13.
/// </summary>
public readonly record struct ClusterRange(long StartCluster, long ClusterCount)
{
    public long EndCluster => StartCluster + ClusterCount;
}

public sealed class VolumeBitmapSnapshot
{
    public long ClusterSizeBytes { get; init; }
    public long TotalClusters { get; init; }
    public IReadOnlyList<ClusterRange> AllocatedRanges { get; init; }
        = Array.Empty<ClusterRange>();
}

public static class VolumeBitmapReader
{
    // A 256 MiB bitmap covers 2^31 clusters; a larger bitmap is treated as
    // invalid metadata.
    public const long MaxBitmapBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Cluster sizes outside 512 bytes to 2 MiB, inclusive, are rejected as implausible.
    /// </summary>
    public const uint MinClusterSizeBytes = 512;
    public const uint MaxClusterSizeBytes = 2 * 1024 * 1024;
    public const int NtfsDataBufferSize = 128;
    /// <summary>
    /// Byte offsets of TotalClusters (Int64) and BytesPerCluster (UInt32) within
    /// NTFS_VOLUME_DATA_BUFFER.
    /// </summary>
    private const int NtfsTotalClustersOffset = 16;
    private const int NtfsBytesPerClusterOffset = 44;
    /// <summary>
    /// 48 bytes, so both reads above stay inside the returned data.
    /// </summary>
    private const int NtfsMinimumReturnedBytes = NtfsBytesPerClusterOffset + sizeof(uint);
    /// <summary>
    /// The bitmap output begins with two Int64 fields, the starting LCN and the bitmap size, before
    /// the bits.
    /// </summary>
    private const int BitmapHeaderBytes = 16;
    private const int StartingVcnInputBytes = sizeof(long);

    public static VolumeBitmapSnapshot? TryRead(string? volumeDevicePath)
    {
        if (string.IsNullOrWhiteSpace(volumeDevicePath))
            return null;

        try
        {
            using var volume = NativeMethods.OpenDevice(
                volumeDevicePath, NativeMethods.GENERIC_READ,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
            if (volume is null)
                return null;

            if (!NativeMethods.TryDeviceIoControl(
                    volume, NativeMethods.FSCTL_GET_NTFS_VOLUME_DATA,
                    null, NtfsDataBufferSize, out var dataBuffer, out var dataReturned) ||
                dataReturned < NtfsMinimumReturnedBytes ||
                dataBuffer.Length < NtfsMinimumReturnedBytes)
            {
                return null;
            }

            var totalClusters = BitConverter.ToInt64(dataBuffer, NtfsTotalClustersOffset);
            var clusterSize = BitConverter.ToUInt32(dataBuffer, NtfsBytesPerClusterOffset);
            if (totalClusters <= 0 || clusterSize < MinClusterSizeBytes ||
                clusterSize > MaxClusterSizeBytes)
            {
                return null;
            }

            // Rounds up to whole bytes: 1,000,003 clusters need 125,001 bytes.
            var bitmapBytes = (totalClusters + 7) / 8;
            if (bitmapBytes <= 0 || bitmapBytes > MaxBitmapBytes)
                return null;
            var outputSize = checked((int)(BitmapHeaderBytes + bitmapBytes));
            // A zero-filled eight-byte value asks for the bitmap to begin at cluster 0.
            var input = new byte[StartingVcnInputBytes]; // request from VCN 0
            if (!NativeMethods.TryDeviceIoControl(
                    volume, NativeMethods.FSCTL_GET_VOLUME_BITMAP, input, outputSize,
                    out var bitmap, out var returned))
            {
                return null; // unsupported driver/filesystem
            }
            // The first header field is the starting LCN, and it must be 0 for bit 0 to mean
            // cluster 0.
            if (returned < BitmapHeaderBytes || bitmap.Length < BitmapHeaderBytes ||
                BitConverter.ToInt64(bitmap, 0) != 0)
            {
                return null;
            }

            // Takes the smaller of the buffer length and the reported length, so parsing never
            // reads bytes the call did not fill.
            var availableBitmapBytes = Math.Min(bitmap.Length - BitmapHeaderBytes,
                returned - BitmapHeaderBytes);
            // A bitmap holding fewer bits than the volume has clusters is rejected rather than
            // parsed in part.
            if ((long)availableBitmapBytes * 8 < totalClusters) return null;
            // The cluster bits start after the 16-byte header (starting LCN and bitmap size).
            var ranges = ParseAllocatedRanges(bitmap[BitmapHeaderBytes..], availableBitmapBytes, totalClusters);
            if (ranges is null) return null;
            return new VolumeBitmapSnapshot
            {
                ClusterSizeBytes = clusterSize,
                TotalClusters = totalClusters,
                AllocatedRanges = ranges
            };
        }
        catch (Exception)
        {
            // Metadata reads are an optimization boundary. Any failure means the
            // caller keeps its established full-extent/sector-by-sector path.
            return null;
        }
    }

    /// <summary>
    /// Walks one bit per cluster and joins consecutive set bits into ranges. It returns null when
    /// the cluster count is not positive, the length is negative or the bytes hold too few bits.
    /// </summary>
    public static IReadOnlyList<ClusterRange>? ParseAllocatedRanges(
        byte[] bitmap, int bitmapLengthBytes, long totalClusters)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (totalClusters <= 0 || bitmapLengthBytes < 0 ||
            (long)bitmapLengthBytes * 8 < totalClusters)
        {
            return null;
        }

        var ranges = new List<ClusterRange>();
        long runStart = -1;
        for (long cluster = 0; cluster < totalClusters; cluster++)
        {
            // Fits in an int because the guard above bounds totalClusters by bitmapLengthBytes *
            // 8.
            var byteIndex = (int)(cluster >> 3);
            // NTFS bitmaps are LSB-first: cluster zero is the least-significant
            // bit of the first byte returned by VOLUME_BITMAP_BUFFER.
            var allocated = (bitmap[byteIndex] & (1 << (int)(cluster & 7))) != 0;
            if (allocated)
            {
                if (runStart < 0) runStart = cluster;
                continue;
            }
            if (runStart < 0) continue;
            // A run closes at the first free cluster: a first byte of 0b00000110 gives the range
            // (1, 2).
            ranges.Add(new ClusterRange(runStart, cluster - runStart));
            runStart = -1;
        }
        // Closes a run that reaches the last cluster. Padding bits beyond totalClusters in the
        // final byte are never read.
        if (runStart >= 0)
            ranges.Add(new ClusterRange(runStart, totalClusters - runStart));
        return ranges;
    }
}
