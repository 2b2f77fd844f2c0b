using System;
using System.Collections.Generic;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Retains the most recent log entries — a bounded, single-threaded ring buffer that evicts the oldest entry once it is full.
/// </summary>
public sealed class SensorLogBuffer
{
    /// <summary>The default number of entries retained per buffer.</summary>
    public const int DefaultCapacity = 50000;

    private readonly SensorLogEntry[] _entries;
    /// <summary>
    /// _head indexes the oldest entry; while filling, the next free slot is (_head + Count) %
    /// Capacity.
    /// </summary>
    private int _head;

    /// <summary>
    /// Creates an empty buffer able to hold <paramref name="capacity"/> entries before evicting the oldest as new entries are added.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> is not at least 1.</exception>
    public SensorLogBuffer(int capacity = DefaultCapacity)
    {
        if (capacity < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(capacity), "Capacity must be at least one.");
        }
        Capacity = capacity;
        _entries = new SensorLogEntry[capacity];
    }

    /// <summary>The fixed maximum number of entries this buffer retains.</summary>
    public int Capacity { get; }

    /// <summary>The number of entries currently retained, at most <see cref="Capacity"/>.</summary>
    public int Count { get; private set; }

    /// <summary>True when no entries have been added yet, or every added entry has since been cleared.</summary>
    public bool IsEmpty => Count == 0;

    /// <summary>
    /// Adds <paramref name="entry"/> as the newest entry, evicting the oldest one first when the buffer is already at <see cref="Capacity"/>.
    /// </summary>
    public void Add(SensorLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (Count < Capacity)
        {
            // Until the buffer is full, entries go to the slot after the newest and _head stays
            // put.
            _entries[(_head + Count) % Capacity] = entry;
            Count++;
            return;
        }
        // Once full, the new entry overwrites the oldest slot and _head moves past it. With
        // capacity 3 holding A, B, C at head 0, adding D writes slot 0 and sets head to 1, so the
        // snapshot reads B, C, D.
        _entries[_head] = entry;
        _head = (_head + 1) % Capacity;
    }

    /// <summary>
    /// Removes every retained entry and resets the underlying array slots so the entries can be reclaimed.
    /// </summary>
    public void Clear()
    {
        // Nulling the slots drops references to evicted entries, not just the count.
        Array.Clear(_entries, 0, _entries.Length);
        Count = 0;
        _head = 0;
    }

    /// <summary>
    /// Returns the retained entries oldest first as an independent copy — the buffer keeps accepting new entries afterward without disturbing the snapshot.
    /// </summary>
    public IReadOnlyList<SensorLogEntry> Snapshot()
    {
        var copy = new SensorLogEntry[Count];
        for (var i = 0; i < Count; i++)
        {
            // This has no locking; a concurrent Add during the copy can mix old and new entries,
            // so callers serialize access.
            copy[i] = _entries[(_head + i) % Capacity];
        }
        return copy;
    }
}
