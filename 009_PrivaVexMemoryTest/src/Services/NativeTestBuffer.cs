using System.Runtime.CompilerServices;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Owns one committed RW VirtualAlloc buffer: best-effort page locking, and
/// guaranteed release on <see cref="Dispose"/>.
/// </summary>
/// <remarks>
/// Locking is best-effort and retried at half the requested size when it fails
/// (working-set quota). Whatever could not be locked simply remains pageable.
/// </remarks>
internal sealed class NativeTestBuffer : ITestBuffer, IDisposable
{
    /// <summary>VirtualLock retry stops below this size (bytes) — tiny locks mean "no lock at all".</summary>
    private const long MinimumLockBytes = 1L << 20;

    /// <summary>Maximum VirtualLock attempts, each at half the previous size.</summary>
    private const int MaxLockRetries = 8;

    private nint _baseAddress;
    private bool _disposed;

    internal NativeTestBuffer(nint baseAddress, long length)
    {
        _baseAddress = baseAddress;
        Length = length;
        // Locking is tried once, at construction, so LockedBytes never changes afterwards.
        LockedBytes = TryLock(length);
    }

    /// <inheritdoc />
    public long Length { get; }

    /// <summary>Total bytes actually locked in RAM; less than <see cref="Length"/> means a partial lock.</summary>
    internal long LockedBytes { get; }

    /// <summary>True when the whole reservation is locked in RAM.</summary>
    internal bool IsFullyLocked => LockedBytes >= Length;

    /// <inheritdoc />
    public long BaseOffset => 0;

    /// <inheritdoc />
    public ulong AddressOf(long offset)
    {
        Validate(offset);
        // This is the absolute virtual address, not the offset.
        return (ulong)(_baseAddress.ToInt64() + offset);
    }

    /// <inheritdoc />
    public unsafe ulong Read(long offset)
    {
        Validate(offset);
        // Unaligned access means no offset needs 8-byte alignment.
        return Unsafe.ReadUnaligned<ulong>((void*)(_baseAddress + (nint)offset));
    }

    /// <inheritdoc />
    public unsafe void Write(long offset, ulong value)
    {
        Validate(offset);
        Unsafe.WriteUnaligned((void*)(_baseAddress + (nint)offset), value);
    }

    /// <summary>Unlocks and releases the buffer; safe to call multiple times.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so any repeat call returns at once.
        _disposed = true;

        nint baseAddress = _baseAddress;
        _baseAddress = nint.Zero;
        if (baseAddress != nint.Zero)
        {
            if (LockedBytes > 0)
            {
                // This unlocks exactly the prefix that TryLock locked from the base address.
                NativeMemoryMethods.VirtualUnlock(baseAddress, (nuint)LockedBytes);
            }

            // MEM_RELEASE requires a size of zero and frees the whole reservation.
            NativeMemoryMethods.VirtualFree(baseAddress, nuint.Zero, NativeMemoryMethods.MemRelease);
        }
    }

    private long TryLock(long length)
    {
        long attempt = length;
        // A 256 MB buffer tries to lock 256, 128, and so on down to 2 MB. A 1.5 MB buffer tries
        // once, and a buffer under 1 MB is never locked.
        for (int retry = 0; retry < MaxLockRetries && attempt >= MinimumLockBytes; retry++, attempt /= 2)
        {
            if (NativeMemoryMethods.VirtualLock(_baseAddress, (nuint)attempt))
            {
                return attempt;
            }
        }

        // Not even the smallest lock could be taken; the pages remain pageable.
        return 0;
    }

    private void Validate(long offset)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NativeTestBuffer));
        }

        // A whole 8-byte word must fit: with Length 16, valid offsets run from 0 to 8.
        if (offset < 0 || offset > Length - TestPatterns.WordSize)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
    }
}
