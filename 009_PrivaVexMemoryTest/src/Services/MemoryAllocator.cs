using System.Globalization;
using System.Runtime.ExceptionServices;
using PrivaVex.Core.Configuration;
using PrivaVex.MemoryTest.Models;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Reserves one or several page-locked VirtualAlloc buffers totalling (close to) a
/// requested size.
/// </summary>
/// <remarks>
/// <para>
/// Chunks are capped at <see cref="ChunkBytes"/>, and every chunk is locked on its own.
/// <see cref="MemoryAllocationResult.IsFullyLocked"/> reports how much of the
/// allocation the lock actually covered.
/// </para>
/// <para>
/// If a VirtualAlloc fails (address-space fragmentation, contiguous commit limit),
/// the chunk size is halved and retried until it falls below <see cref="MinimumChunkBytes"/>
/// or <see cref="MaxChunkRetries"/> attempts are used up. Free physical memory is sampled
/// before every chunk: allocation stops with a note once less than 128 MB remains.
/// </para>
/// </remarks>
public sealed class MemoryAllocator : IMemoryAllocator
{
    /// <summary>Default chunk size limit (256 MB).</summary>
    public const long ChunkBytes = 256L * 1024 * 1024;

    /// <summary>Smallest chunk the halving fallback retries with (1 MB).</summary>
    public const long MinimumChunkBytes = 1024L * 1024;

    /// <summary>Maximum number of allocation attempts per chunk, each at half the previous size.</summary>
    public const int MaxChunkRetries = 8;

    private readonly ISystemMemoryInfo _memoryInfo;
    private readonly int _defaultSizeMb;

    /// <summary>
    /// Initializes a new instance of the <see cref="MemoryAllocator"/> class.
    /// </summary>
    /// <param name="ram">The [RAM] configuration section; null uses the defaults.</param>
    /// <param name="memoryInfo">The physical-memory probe; null uses a live Windows-backed probe.</param>
    public MemoryAllocator(RamOptions? ram = null, ISystemMemoryInfo? memoryInfo = null)
    {
        // A null section falls back to the RamOptions defaults.
        ram ??= new RamOptions();
        _defaultSizeMb = ram.DefaultSizeMb;
        _memoryInfo = memoryInfo ?? new SystemMemoryInfo();
    }

    /// <inheritdoc />
    public long DefaultBufferSizeBytes => BufferSizing.Resolve(_defaultSizeMb, _memoryInfo.AvailablePhysicalBytes);

    /// <inheritdoc />
    public MemoryAllocationResult Allocate(long totalBytes, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(totalBytes);

        // Zero means "use the default size", which is resolved against free memory at the time of
        // the call.
        if (totalBytes == 0)
        {
            totalBytes = DefaultBufferSizeBytes;
        }

        List<ITestBuffer> buffers = [];
        long allocated = 0;
        long locked = 0;
        try
        {
            while (allocated < totalBytes)
            {
                ct.ThrowIfCancellationRequested();

                // Never push real-time free memory below the safety floor.
                long available = _memoryInfo.AvailablePhysicalBytes;
                // A reading of 0 means the probe failed, so an unknown reading never stops
                // allocation.
                if (available > 0 && available < BufferSizing.MinimumFreeBytes)
                {
                    // The chunks already reserved go to the result, which then owns and frees
                    // them.
                    return new MemoryAllocationResult(
                        buffers,
                        allocated,
                        complete: false,
                        abortReason: "Free physical memory fell below 128 MB; allocation stopped.",
                        lockedBytes: locked,
                        isFullyLocked: locked >= allocated,
                        lockNote: BuildLockNote(locked, allocated));
                }

                // A 600 MB request is taken as chunks of 256, 256 and 88 MB.
                long chunk = Math.Min(ChunkBytes, totalBytes - allocated);
                NativeTestBuffer? native = TryAllocateChunk(chunk, ct);
                if (native is null)
                {
                    // Even the halving fallback failed, so the result ends partial rather than
                    // throwing.
                    break;
                }

                buffers.Add(native);
                // This adds the actual length, which may be halved or rounded up, so allocated can
                // pass totalBytes by a few bytes.
                allocated += native.Length;
                locked += native.LockedBytes;
            }
        }
        catch
        {
            // No result will own these buffers on cancellation or failure, so they are freed here
            // before rethrowing.
            foreach (ITestBuffer owned in buffers)
            {
                (owned as IDisposable)?.Dispose();
            }

            throw;
        }

        bool complete = allocated >= totalBytes;
        return new MemoryAllocationResult(
            buffers,
            allocated,
            complete,
            complete ? null : $"Only {FormatMegabytes(allocated)} MB of the requested {FormatMegabytes(totalBytes)} MB could be reserved.",
            lockedBytes: locked,
            isFullyLocked: locked >= allocated,
            lockNote: BuildLockNote(locked, allocated));
    }

    /// <summary>
    /// Reserves one chunk, halving the requested size when the reservation fails.
    /// Returns null once even <see cref="MinimumChunkBytes"/> cannot be reserved.
    /// </summary>
    private NativeTestBuffer? TryAllocateChunk(long size, CancellationToken ct)
    {
        // Requests under 1 MB are raised to 1 MB, so a small final chunk may exceed what remains.
        long attempt = Math.Max(MinimumChunkBytes, size);
        // For 256 MB the attempts are 256, 128, 64, 32, 16, 8, 4 and 2 MB; the eight-try limit
        // stops before 1 MB.
        for (int retry = 0; retry < MaxChunkRetries && attempt >= MinimumChunkBytes; retry++, attempt /= 2)
        {
            ct.ThrowIfCancellationRequested();
            // This rounds up to whole 64-bit words: 1,048,581 becomes 1,048,584.
            long rounded = (attempt + 7) & ~7L;

            nint pointer = NativeMemoryMethods.VirtualAlloc(
                nint.Zero,
                (nuint)rounded,
                NativeMemoryMethods.MemCommit | NativeMemoryMethods.MemReserve,
                NativeMemoryMethods.PageReadWrite);
            if (pointer != nint.Zero)
            {
                return new NativeTestBuffer(pointer, rounded);
            }
        }

        return null;
    }

    private static string? BuildLockNote(long locked, long allocated)
    {
        // There is no note when nothing was reserved or the whole reservation is locked.
        if (allocated <= 0 || locked >= allocated)
        {
            return null;
        }

        return $"VirtualLock locked only {FormatMegabytes(locked)} MB of the " +
               $"{FormatMegabytes(allocated)} MB test buffers (working-set quota); the " +
               "unlocked pages may be paged out during the run, so coverage may be reduced.";
    }

    private static string FormatMegabytes(long bytes)
        => (bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture);
}
