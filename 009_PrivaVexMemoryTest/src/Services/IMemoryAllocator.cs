using System.Threading;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Reserves the buffer the test runs against.
/// </summary>
public interface IMemoryAllocator
{
    /// <summary>Buffer size used when the caller doesn't dictate one.</summary>
    long DefaultBufferSizeBytes { get; }

    /// <summary>Allocates <paramref name="totalBytes"/> for testing.</summary>
    MemoryAllocationResult Allocate(long totalBytes, CancellationToken ct = default);
}
