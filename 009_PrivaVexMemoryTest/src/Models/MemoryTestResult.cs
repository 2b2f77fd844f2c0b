using System;
using System.Collections.Generic;
using System.Globalization;
using PrivaVex.Core.Export;

namespace PrivaVex.MemoryTest.Models;

/// <summary>
/// The outcome of one memory test.
/// </summary>
public sealed record MemoryTestResult
{
    /// <summary>
    /// Column order must match the fields built in ErrorCsvRows; reordering one without the other
    /// misaligns the CSV.
    /// </summary>
    public static IReadOnlyList<string> ErrorCsvHeaders { get; } = new[]
    {
        "Offset", "Address", "Pass", "Pattern",
        "Expected", "Actual", "DiffMask",
    };

    /// <summary>
    /// Column order must match the fields built in SummaryCsvRows.
    /// </summary>
    public static IReadOnlyList<string> SummaryCsvHeaders { get; } = new[]
    {
        "Pass", "BytesTested", "Errors", "ElapsedSeconds", "MegabytesPerSecond", "Result",
    };

    /// <summary>True when the test passed.</summary>
    public bool Passed { get; init; }
    /// <summary>True when the user cancelled mid-test.</summary>
    public bool Cancelled { get; init; }
    /// <summary>True when the test was aborted.</summary>
    public bool Aborted { get; init; }
    /// <summary>Why the test was aborted.</summary>
    public string? AbortReason { get; init; }

    /// <summary>Free-text status returned by the allocator.</summary>
    public string? AllocationNote { get; init; }

    public long RequestedBytes { get; init; }
    public long AllocatedBytes { get; init; }
    public long BytesTested { get; init; }

    public int ThreadCount { get; init; }
    public int Passes { get; init; }
    public int CompletedPasses { get; init; }

    public TimeSpan Elapsed { get; init; }
    public double MegabytesPerSecond { get; init; }

    /// <summary>Error count across all passes.</summary>
    public long TotalErrorCount { get; init; }
    /// <summary>Recorded errors.</summary>
    public IReadOnlyList<MemoryTestError> Errors { get; init; } = [];
    /// <summary>Per-pass summary, in order.</summary>
    public IReadOnlyList<MemoryTestPassResult> PassResults { get; init; } = [];

    public bool EccDetected { get; init; }
    public string? EccNote { get; init; }

    /// <summary>Bytes locked in physical memory.</summary>
    public long LockedBytes { get; init; }
    /// <summary>Whether the whole buffer was locked.</summary>
    public bool IsFullyLocked { get; init; } = true;
    public string? LockNote { get; init; }

    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset CompletedAt { get; init; }

    /// <summary>Rows for the error-detail CSV.</summary>
    public IEnumerable<string[]> ErrorCsvRows()
    {
        foreach (var e in Errors)
        {
            // Invariant culture and fixed 16-digit hex keep rows identical across locales, e.g.
            // 255 becomes 0x00000000000000FF.
            yield return new[]
            {
                e.Offset.ToString(CultureInfo.InvariantCulture),
                "0x" + e.Address.ToString("X16", CultureInfo.InvariantCulture),
                e.Pass.ToString(CultureInfo.InvariantCulture),
                e.Pattern.ToString(),
                "0x" + e.Expected.ToString("X16", CultureInfo.InvariantCulture),
                "0x" + e.Actual.ToString("X16", CultureInfo.InvariantCulture),
                "0x" + e.DiffMask.ToString("X16", CultureInfo.InvariantCulture),
            };
        }
    }

    /// <summary>Rows for the per-pass summary CSV.</summary>
    public IEnumerable<string[]> SummaryCsvRows()
    {
        foreach (var p in PassResults)
        {
            // "0.###" drops trailing zeros: 1.5 s gives "1.5" and 2.34567 s gives "2.346".
            yield return new[]
            {
                p.Pass.ToString(CultureInfo.InvariantCulture),
                p.BytesTested.ToString(CultureInfo.InvariantCulture),
                p.ErrorCount.ToString(CultureInfo.InvariantCulture),
                p.Elapsed.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                p.MegabytesPerSecond.ToString("0.##", CultureInfo.InvariantCulture),
                p.Passed ? "PASS" : "FAIL",
            };
        }
    }

    /// <summary>Exports the error-detail CSV.</summary>
    public void ExportCsv(string path) => ExportErrorsCsv(path);

    /// <summary>
    /// The header and row arrays are passed together, so their column counts must stay equal.
    /// </summary>
    public void ExportErrorsCsv(string path) => CsvExporter.Write(path, ErrorCsvHeaders, ErrorCsvRows());
    public void ExportSummaryCsv(string path) => CsvExporter.Write(path, SummaryCsvHeaders, SummaryCsvRows());
}
