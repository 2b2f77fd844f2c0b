/*
 * Checks how RAM test options are built and bounded. BufferSizing.Resolve picks the buffer size
 * from a configured MiB count or from free memory, FromConfig maps RamOptions into
 * MemoryTestOptions, and Normalize clamps out-of-range values.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.MemoryTest.Models;
using Xunit;

namespace PrivaVex.Tests.MemoryTest;

public sealed class MemoryTestOptionsTests
{
    private const long MiB = 1024L * 1024;
    private const long GiB = 1024L * MiB;

    /// <summary>
    /// A size of zero or less means three quarters of available memory. 8 GiB gives 6 GiB, 64 GiB
    /// is capped at 16 GiB rather than 48, and 0 available still yields 1 GiB.
    /// </summary>
    [Theory]
    [InlineData(0, 8 * GiB, 6 * GiB)]
    [InlineData(0, 64 * GiB, 16 * GiB)]
    [InlineData(0, 0L, 1 * GiB)]
    [InlineData(-5, 8 * GiB, 6 * GiB)]
    [InlineData(512, 8 * GiB, 512 * MiB)]
    public void BufferSizing_Resolve_UsesTheSetSizeOrThreeQuartersOfFreeMemory(int sizeMb, long available, long expected)
    {
        Assert.Equal(expected, BufferSizing.Resolve(sizeMb, available));
    }

    [Fact]
    public void FromConfig_ParsesLooseNamesDropsUnknownAndDuplicates()
    {
        var ram = new RamOptions
        {
            DefaultSizeMb = 256,
            DefaultPasses = 0,
            LowPriority = false,
            Patterns = ["walking-ones_zeros", "bogus", "WALKINGONESZEROS", "modulo n", ""],
        };

        // Names match ignoring case, hyphens, underscores and spaces. Unknown, empty and repeated
        // names are dropped, first-seen order is kept, and zero passes becomes 1.
        MemoryTestOptions options = MemoryTestOptions.FromConfig(ram, 8 * GiB);

        Assert.Equal([MemoryTestPattern.WalkingOnesZeros, MemoryTestPattern.ModuloN], options.Patterns);
        Assert.Equal(256 * MiB, options.BufferSizeBytes);
        Assert.Equal(1, options.Passes);
        Assert.False(options.LowPriority);
    }

    [Fact]
    public void FromConfig_OnlyUnknownNames_FallsBackToTheDefaultFour()
    {
        MemoryTestOptions options = MemoryTestOptions.FromConfig(new RamOptions { Patterns = ["Galpat", "Butterfly"] }, 4 * GiB);

        Assert.Equal(PatternNames.All, options.Patterns);
        // No size is configured, so three quarters of the 4 GiB passed in gives 3 GiB.
        Assert.Equal(3 * GiB, options.BufferSizeBytes);
    }

    [Fact]
    public void Normalize_ClampsIntoTheSafeRange()
    {
        MemoryTestOptions normalized = new MemoryTestOptions { ThreadCount = 1000, Passes = -2, Patterns = [], BufferSizeBytes = -1 }.Normalize();

        Assert.Equal(MemoryTestOptions.MaxThreads, normalized.ThreadCount);
        Assert.Equal(1, normalized.Passes);
        Assert.Equal(PatternNames.All, normalized.Patterns);
        Assert.Equal(0, normalized.BufferSizeBytes);
        // A thread count of 0 means one thread per processor, still capped at MaxThreads.
        Assert.Equal(Math.Min(Environment.ProcessorCount, MemoryTestOptions.MaxThreads), new MemoryTestOptions { ThreadCount = 0 }.Normalize().ThreadCount);
    }
}
