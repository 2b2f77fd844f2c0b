/*
 * Holds the settings for a memory test run. FromConfig builds them from RAM configuration and uses
 * defaults when that configuration is null. Normalize returns a copy with every value pulled into
 * a usable range, and empty or null patterns become all patterns.
 */
using PrivaVex.Core.Configuration;

namespace PrivaVex.MemoryTest.Models;

public sealed record MemoryTestOptions
{
    public const int MaxThreads = 256;

    public long BufferSizeBytes { get; init; }

    public int Passes { get; init; } = 1;

    public IReadOnlyList<MemoryTestPattern> Patterns { get; init; } = PatternNames.All;

    public int ThreadCount { get; init; } = Environment.ProcessorCount;

    public bool LowPriority { get; init; } = true;

    public MemoryTestOptions Normalize()
    {
        // Zero or negative thread counts mean one thread per processor, and the result is then
        // clamped to 1..256, so 300 becomes 256.
        int requestedThreads = ThreadCount <= 0 ? Environment.ProcessorCount : ThreadCount;

        return this with
        {
            Passes = Math.Max(1, Passes),
            ThreadCount = Math.Clamp(requestedThreads, 1, MaxThreads),
            Patterns = Patterns is { Count: > 0 } ? Patterns : PatternNames.All,
            BufferSizeBytes = Math.Max(0, BufferSizeBytes),
        };
    }

    public static MemoryTestOptions FromConfig(RamOptions? ram, long availablePhysicalBytes)
    {
        ram ??= new RamOptions();

        return new MemoryTestOptions
        {
            BufferSizeBytes = BufferSizing.Resolve(ram.DefaultSizeMb, availablePhysicalBytes),
            Passes = Math.Max(1, ram.DefaultPasses),
            Patterns = PatternNames.Parse(ram.Patterns),
            ThreadCount = Environment.ProcessorCount,
            LowPriority = ram.LowPriority,
        };
    }
}
