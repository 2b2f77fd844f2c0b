/*
 * Generates and checks the per-word values of each memory test pattern. Fill writes ValueAt's
 * value into every 8-byte word of a range. Verify recomputes the same value and compares it with
 * what the buffer reads back, so a range must be verified with the same pattern, pass, iteration
 * and seed it was filled with. Values depend only on the word's absolute offset (buffer base plus
 * local offset), its address and those arguments, never on earlier contents, so no copy of the
 * written data is kept.
 */
using PrivaVex.MemoryTest.Models;

namespace PrivaVex.MemoryTest.Services;

public static class TestPatterns
{
    public const int BitCount = 64;
    public const int WordSize = 8;
    public const ulong DefaultSeed = 0x9E3779B97F4A7C15UL;
    public const ulong SequentialSolidValue = ulong.MaxValue;
    public const int ModuloN = 20;
    public const long ModuloBlockBytes = 256;

    private const ulong ByteReplicate = 0x0101010101010101UL;

    /// <summary>
    /// Number of fill and verify rounds a pattern needs, and ValueAt expects iterations from 0 to
    /// this count minus one. The walking and moving patterns get 128 rounds: one per bit, then the
    /// inverted forms.
    /// </summary>
    public static int IterationCount(MemoryTestPattern pattern) => pattern switch
    {
        MemoryTestPattern.OwnAddress => 2,
        MemoryTestPattern.WalkingOnesZeros => 2 * BitCount,
        MemoryTestPattern.MovingInversions => 2 * BitCount,
        MemoryTestPattern.RandomBlock => 1,
        MemoryTestPattern.Sequential => 2,
        MemoryTestPattern.ModuloN => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, "Unknown memory test pattern."),
    };

    public static ulong ValueAt(MemoryTestPattern pattern, ulong address, long byteOffset, int pass, int iteration, ulong seed)
    {
        // WalkingOnesZeros iteration 3 gives 0x8 and iteration 67 gives ~0x8. MovingInversions
        // iteration 4 gives 0xFFFFFFFFFFFFFFF0 and iteration 68 gives 0xF. Sequential iteration 1
        // at offset 64 gives the word index 8.
        return pattern switch
        {
            MemoryTestPattern.OwnAddress => iteration == 0 ? address : ~address,
            MemoryTestPattern.WalkingOnesZeros => iteration < BitCount ? 1UL << iteration : ~(1UL << (iteration - BitCount)),
            MemoryTestPattern.MovingInversions => iteration < BitCount ? ~((1UL << iteration) - 1UL) : (1UL << (iteration - BitCount)) - 1UL,
            MemoryTestPattern.RandomBlock => RandomWord(byteOffset, pass, seed),
            MemoryTestPattern.Sequential => iteration == 0 ? SequentialSolidValue : unchecked((ulong)(byteOffset / WordSize)),
            MemoryTestPattern.ModuloN => iteration == 0 ? BlockMask(byteOffset) : ~BlockMask(byteOffset),
            _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, "Unknown memory test pattern."),
        };
    }

    public static ulong RandomWord(long byteOffset, int pass, ulong seed)
    {
        // Pass and seed are mixed into the offset, so each word, pass and seed give a repeatable
        // pseudo-random value that Verify can regenerate instead of storing it.
        ulong z = unchecked((ulong)byteOffset ^ seed ^ (unchecked((uint)pass) * 0x9E3779B97F4A7C15UL));
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    public static void Fill(ITestBuffer buffer, long offset, long length, MemoryTestPattern pattern, int pass, int iteration, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ValidateRange(buffer, offset, length);

        long end = offset + length;
        long bufferBase = buffer.BaseOffset;

        for (long localOffset = offset; localOffset < end; localOffset += WordSize)
        {
            ulong address = buffer.AddressOf(localOffset);

            buffer.Write(localOffset, ValueAt(pattern, address, bufferBase + localOffset, pass, iteration, seed));
        }
    }

    public static long Verify(
        ITestBuffer buffer,
        long offset,
        long length,
        MemoryTestPattern pattern,
        int pass,
        int iteration,
        ulong seed,
        Action<MemoryTestError>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ValidateRange(buffer, offset, length);

        long end = offset + length;
        long bufferBase = buffer.BaseOffset;
        long errors = 0;

        for (long localOffset = offset; localOffset < end; localOffset += WordSize)
        {
            ulong address = buffer.AddressOf(localOffset);
            ulong expected = ValueAt(pattern, address, bufferBase + localOffset, pass, iteration, seed);
            ulong actual = buffer.Read(localOffset);

            if (actual == expected)
            {
                continue;
            }

            errors++;
            // The reported offset is absolute, and errors are counted even when no callback is
            // given.
            onError?.Invoke(new MemoryTestError(bufferBase + localOffset, address, pass, pattern, expected, actual));
        }

        return errors;
    }

    /// <summary>
    /// Each 256-byte block gets its index mod 20 repeated in every byte. Offset 5376 is block 21,
    /// which gives 1 and therefore 0x0101010101010101.
    /// </summary>
    private static ulong BlockMask(long byteOffset) => unchecked((ulong)(byteOffset / ModuloBlockBytes % ModuloN) * ByteReplicate);

    private static void ValidateRange(ITestBuffer buffer, long offset, long length)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // The length must be a whole number of 8-byte words because Fill and Verify step by
        // WordSize.
        if (length < 0 || (length % WordSize) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "Length must be a non-negative multiple of 8.");
        }

        if (offset + length > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "The range lies outside the buffer.");
        }
    }
}
