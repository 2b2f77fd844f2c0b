/*
 * Tests OperationLog against a throwaway folder. PruneOldLogs removes dated day folders older than
 * the retention window, measured from a given today. Each OperationLog instance writes to its own
 * file inside the folder for its day.
 */
using PrivaVex.Core.Diagnostics;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class OperationLogTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own GUID-named root, and Dispose deletes it with
    /// everything inside.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "privavex-logs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void PruneOldLogs_DeletesOnlyDayFoldersPastTheRetention()
    {
        var today = new DateTime(2025, 3, 31);
        foreach (string name in new[] { "2025-03-31", "2025-03-01", "2025-02-28", "notes" })
        {
            Directory.CreateDirectory(Path.Combine(_root, name));
            File.WriteAllText(Path.Combine(_root, name, "run.log"), "x");
        }

        // With 30 days kept, the folder exactly 30 days before today survives and the one 31 days
        // before is deleted. 'notes' is not a date and is left alone.
        OperationLog.PruneOldLogs(30, _root, today);

        Assert.Equal(["2025-03-01", "2025-03-31", "notes"],
            Directory.GetDirectories(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void PruneOldLogs_ZeroRetention_KeepsToday()
    {
        var today = new DateTime(2025, 3, 31);
        Directory.CreateDirectory(Path.Combine(_root, "2025-03-31"));
        Directory.CreateDirectory(Path.Combine(_root, "2025-03-30"));

        // Zero retention still keeps today's folder and deletes yesterday's.
        OperationLog.PruneOldLogs(0, _root, today);

        Assert.Equal(["2025-03-31"], Directory.GetDirectories(_root).Select(Path.GetFileName));
    }

    [Fact]
    public void Write_SameOperationInTheSameSecond_GetsItsOwnFile()
    {
        var now = new DateTime(2025, 3, 31, 14, 5, 9);
        using var first = new OperationLog("migration", _root, now);
        // first is still open when second is created, so second must pick another name. It gets a
        // -2 suffix after the hour-minute-second stamp.
        using var second = new OperationLog("migration", _root, now);

        second.Write("cleanup complete");
        // second is disposed before its file is read and again by its using declaration, so a
        // repeated Dispose must not throw.
        second.Dispose();

        Assert.Equal(Path.Combine(_root, "2025-03-31", "migration-140509.log"), first.FilePath);
        Assert.Equal(Path.Combine(_root, "2025-03-31", "migration-140509-2.log"), second.FilePath);
        // Each written line ends with the message after a closing bracket.
        Assert.EndsWith("] cleanup complete", File.ReadAllText(second.FilePath).TrimEnd());
    }
}
