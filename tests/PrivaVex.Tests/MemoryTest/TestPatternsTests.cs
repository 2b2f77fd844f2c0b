/*
 * Checks the pattern generator behind the memory test. Fill writes a pattern's words into a
 * buffer, Verify reads them back and counts mismatches, and ValueAt gives the word expected at one
 * address and offset. Every selectable pattern must verify clean over all its iterations and catch
 * one flipped bit at its exact offset.
 */
using PrivaVex.MemoryTest.Models;
using PrivaVex.MemoryTest.Services;
using Xunit;

namespace PrivaVex.Tests.MemoryTest;

public sealed class TestPatternsTests
{
    public static TheoryData<MemoryTestPattern> Patterns() => new(PatternNames.Selectable);

    [Theory]
    [MemberData(nameof(Patterns))]
    public void FillThenVerify_IsCleanOnEveryIteration_AndCatchesAFlippedWord(MemoryTestPattern pattern)
    {
        const ulong seed = TestPatterns.DefaultSeed;
        var buffer = new MemoryTestEngineTests.ArrayBuffer(1024, 0x7000);
        for (int iteration = 0; iteration < TestPatterns.IterationCount(pattern); iteration++)
        {
            TestPatterns.Fill(buffer, 0, 1024, pattern, 2, iteration, seed);
            Assert.Equal(0, TestPatterns.Verify(buffer, 0, 1024, pattern, 2, iteration, seed));
        }

        var faulty = new MemoryTestEngineTests.ArrayBuffer(1024, 0x7000) { FlipOffset = 512, FlipMask = 1UL << 40 };
        TestPatterns.Fill(faulty, 0, 1024, pattern, 2, 0, seed);
        var errors = new List<MemoryTestError>();
        // Bit 40 flips at offset 512 on every read, so Verify after a fresh fill reports exactly
        // one error, whose expected word is ValueAt for address 0x7000 + 512.
        Assert.Equal(1, TestPatterns.Verify(faulty, 0, 1024, pattern, 2, 0, seed, errors.Add));
        Assert.Equal(512, errors[0].Offset);
        Assert.Equal(TestPatterns.ValueAt(pattern, 0x7000 + 512, 512, 2, 0, seed), errors[0].Expected);
        Assert.Equal(1UL << 40, errors[0].DiffMask);
    }

    /// <summary>
    /// Worked words: OwnAddress iteration 1 is the complemented address. WalkingOnesZeros iteration
    /// 5 is 1 &lt;&lt; 5, and iteration 69 is its complement. MovingInversions iteration 3 is ~0x7,
    /// and iteration 67 is 0x7. Sequential at offset 80 is all ones on iteration 0 and 10 (80 / 8)
    /// on iteration 1.
    /// </summary>
    [Theory]
    [InlineData(MemoryTestPattern.OwnAddress, 0x1234UL, 0L, 1, ~0x1234UL)]
    [InlineData(MemoryTestPattern.WalkingOnesZeros, 0UL, 0L, 5, 0x20UL)]
    [InlineData(MemoryTestPattern.WalkingOnesZeros, 0UL, 0L, 69, ~0x20UL)]
    [InlineData(MemoryTestPattern.MovingInversions, 0UL, 0L, 3, 0xFFFFFFFFFFFFFFF8UL)]
    [InlineData(MemoryTestPattern.MovingInversions, 0UL, 0L, 67, 0x7UL)]
    [InlineData(MemoryTestPattern.Sequential, 0UL, 80L, 0, ulong.MaxValue)]
    [InlineData(MemoryTestPattern.Sequential, 0UL, 80L, 1, 10UL)]
    [InlineData(MemoryTestPattern.ModuloN, 0UL, 768L, 0, 0x0303030303030303UL)]
    [InlineData(MemoryTestPattern.ModuloN, 0UL, 5120L, 1, ulong.MaxValue)]
    public void ValueAt_GivesTheDocumentedWord(MemoryTestPattern pattern, ulong address, long offset, int iteration, ulong expected)
    {
        Assert.Equal(expected, TestPatterns.ValueAt(pattern, address, offset, 1, iteration, TestPatterns.DefaultSeed));
    }

    [Fact]
    public void RandomBlock_DiffersAcrossPassesButRepeatsForTheSameInputs()
    {
        // The same offset, pass and seed give the same word, and changing the pass from 1 to 2
        // gives a different one.
        ulong first = TestPatterns.RandomWord(64, 1, TestPatterns.DefaultSeed);

        Assert.Equal(first, TestPatterns.RandomWord(64, 1, TestPatterns.DefaultSeed));
        Assert.NotEqual(first, TestPatterns.RandomWord(64, 2, TestPatterns.DefaultSeed));
    }

    /// <summary>
    /// Fill throws for a 12-byte length that is not whole words, a negative offset, and an 8-byte
    /// range that starts at the buffer's 1024-byte end.
    /// </summary>
    [Theory]
    [InlineData(0L, 12L)]
    [InlineData(-8L, 8L)]
    [InlineData(1024L, 8L)]
    public void Fill_RejectsPartialWordsAndRangesOutsideTheBuffer(long offset, long length)
    {
        var buffer = new MemoryTestEngineTests.ArrayBuffer(1024, 0);

        Assert.Throws<ArgumentOutOfRangeException>(() => TestPatterns.Fill(buffer, offset, length, MemoryTestPattern.OwnAddress, 1, 0, 0));
    }
}
