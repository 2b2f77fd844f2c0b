/*
 * Chooses the test buffer size in bytes. A positive configured size in megabytes is used as given.
 * Otherwise it takes three quarters of available physical memory, capped at 16 GiB, or 1 GiB when
 * availability is not positive.
 */
namespace PrivaVex.MemoryTest.Models;

public static class BufferSizing
{
    public const long MaxAutomaticBytes = 16384L * 1024 * 1024;
    public const double AutomaticAvailableFraction = 0.75;
    public const long MinimumFreeBytes = 128L * 1024 * 1024;
    public const long FallbackWhenUnknownBytes = 1024L * 1024 * 1024;

    public static long Automatic(long availablePhysicalBytes)
    {
        if (availablePhysicalBytes <= 0)
        {
            return FallbackWhenUnknownBytes;
        }

        // For 8 GiB available this gives 6 GiB, and for 32 GiB the 24 GiB result is capped to 16
        // GiB.
        return Math.Min((long)(availablePhysicalBytes * AutomaticAvailableFraction), MaxAutomaticBytes);
    }

    public static long Resolve(int defaultSizeMb, long availablePhysicalBytes)
    {
        return defaultSizeMb <= 0 ? Automatic(availablePhysicalBytes) : (long)defaultSizeMb * 1024 * 1024;
    }
}
