namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Presents a contiguous byte range that spans several <see cref="ITestBuffer"/>s as
/// one flat buffer. Each worker thread gets one of these covering its assigned slice,
/// so a logical pass can be split across threads without ever touching the same word.
/// </summary>
/// <remarks>
/// Segment lookup is a binary search over the cumulative segment start offsets.
/// </remarks>
internal sealed class SegmentedBuffer : ITestBuffer
{
    private readonly IReadOnlyList<ITestBuffer> _segments;
    private readonly long[] _segmentStarts;
    private readonly long _start;

    internal SegmentedBuffer(IReadOnlyList<ITestBuffer> segments, long start, long length)
    {
        ArgumentNullException.ThrowIfNull(segments);
        _segments = segments;
        // Segments of 256, 256 and 88 MB start at 0, 256 and 512 MB.
        _segmentStarts = new long[segments.Count];
        long offset = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            _segmentStarts[i] = offset;
            offset += segments[i].Length;
        }

        // The slice must lie inside the concatenated buffers; length 0 is accepted.
        if (start < 0 || length < 0 || start + length > offset)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "The slice lies outside the allocated buffers.");
        }

        _start = start;
        Length = length;
    }

    /// <inheritdoc />
    public long Length { get; }

    /// <inheritdoc />
    public long BaseOffset => _start;

    /// <inheritdoc />
    public ulong AddressOf(long offset)
    {
        (ITestBuffer segment, long local) = Locate(offset);
        return segment.AddressOf(local);
    }

    /// <inheritdoc />
    public ulong Read(long offset)
    {
        (ITestBuffer segment, long local) = Locate(offset);
        return segment.Read(local);
    }

    /// <inheritdoc />
    public void Write(long offset, ulong value)
    {
        (ITestBuffer segment, long local) = Locate(offset);
        segment.Write(local, value);
    }

    private (ITestBuffer Segment, long LocalOffset) Locate(long offset)
    {
        // Only the word's first byte is looked up. Segment lengths and slice starts are multiples
        // of 8, so an aligned word never crosses a segment.
        if (offset < 0 || offset > Length - TestPatterns.WordSize)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        long global = _start + offset;
        int segment = FindSegment(global);
        return (_segments[segment], global - _segmentStarts[segment]);
    }

    /// <summary>Binary search for the segment containing <paramref name="globalOffset"/>.</summary>
    private int FindSegment(long globalOffset)
    {
        int lo = 0;
        int hi = _segments.Count - 1;
        // The first segment starts at 0 and offsets are never negative, so index 0 is always a
        // valid fallback.
        int found = 0;
        while (lo <= hi)
        {
            int mid = lo + ((hi - lo) / 2);
            // This finds the last segment starting at or before the offset: 300 MB gives index 1
            // at local 44 MB.
            if (_segmentStarts[mid] <= globalOffset)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return found;
    }
}
