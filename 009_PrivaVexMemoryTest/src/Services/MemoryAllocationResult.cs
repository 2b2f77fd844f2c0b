using PrivaVex.MemoryTest.Models;
using System.Collections.Generic;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// The outcome of <see cref="MemoryAllocator.Allocate"/>: the buffers that could be
/// reserved (possibly fewer than requested) together with the running totals.
/// Owns the buffers; <see cref="Dispose"/> frees every one of them.
/// </summary>
public sealed class MemoryAllocationResult : IDisposable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MemoryAllocationResult"/> class.
    /// </summary>
    /// <param name="buffers">The allocated buffers (ownership is transferred to this instance).</param>
    /// <param name="totalBytes">The total byte count across all buffers.</param>
    /// <param name="complete">True when the full requested size was reserved.</param>
    /// <param name="abortReason">User-facing reason when not complete; null otherwise.</param>
    /// <param name="lockedBytes">Total bytes actually locked in RAM.</param>
    /// <param name="isFullyLocked">True when every reserved byte is locked.</param>
    /// <param name="lockNote">User-facing note when the lock is partial; null otherwise.</param>
    public MemoryAllocationResult(
        IReadOnlyList<ITestBuffer> buffers,
        long totalBytes,
        bool complete,
        string? abortReason,
        long lockedBytes = 0,
        bool isFullyLocked = true,
        string? lockNote = null)
    {
        // A null list throws; an empty list is accepted and owns nothing.
        Buffers = buffers ?? throw new ArgumentNullException(nameof(buffers));
        TotalBytes = totalBytes;
        Complete = complete;
        AbortReason = abortReason;
        // Kept apart from TotalBytes, because each chunk locks only as much as the working-set
        // quota allowed.
        LockedBytes = lockedBytes;
        IsFullyLocked = isFullyLocked;
        LockNote = lockNote;
    }

    /// <summary>Gets the allocated buffers.</summary>
    public IReadOnlyList<ITestBuffer> Buffers { get; }

    /// <summary>Gets the total reserved bytes.</summary>
    public long TotalBytes { get; }

    /// <summary>Gets a value indicating whether the full requested size was reserved.</summary>
    public bool Complete { get; }

    /// <summary>Gets the user-facing reason when <see cref="Complete"/> is false; null otherwise.</summary>
    public string? AbortReason { get; }

    /// <summary>Gets the total number of bytes actually locked in RAM (VirtualLock).</summary>
    public long LockedBytes { get; }

    /// <summary>
    /// Gets a value indicating whether every reserved byte is locked in RAM. When false the unlocked
    /// portions may be paged out during the test (Windows working-set quota), which can hide a little
    /// coverage; the result then carries a note explaining the fallback.
    /// </summary>
    public bool IsFullyLocked { get; }

    /// <summary>Gets a user-facing note when not all reserved bytes could be locked; null otherwise.</summary>
    public string? LockNote { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        // Buffers that are not IDisposable are skipped. A NativeTestBuffer ignores repeat calls,
        // so disposing this result twice does no harm to it. Ownership rests here, so nobody else
        // may dispose these buffers while the result is alive.
        foreach (ITestBuffer buffer in Buffers)
        {
            (buffer as IDisposable)?.Dispose();
        }
    }
}
