using System;

namespace PrivaVex.MemoryTest.Models;

/// <summary>
/// One change to the worker's progress.
/// </summary>
public sealed record MemoryTestProgress(
    long BytesTested,
    long TotalBytes,
    double PercentComplete,
    double MegabytesPerSecond,
    TimeSpan Elapsed,
    int CurrentPass,
    int TotalPasses,
    long ErrorCount,
    MemoryTestPattern CurrentPattern);
