/*
 * Checks that the local session archive files each session under a technician password hash and
 * lists, newest first, only the sessions saved with the same hash. It also checks that titles do
 * not appear as readable text in the stored files. Each test instance works in its own temporary
 * folder, which is deleted on disposal.
 */
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class LocalSessionArchiveServiceTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps concurrent runs from sharing a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "privavex-sessions-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public async Task SaveAndList_OpensOnlyTheSessionsOfThePassword_NewestFirst()
    {
        var archive = new LocalSessionArchiveService(_folder);
        await archive.SaveSessionAsync(Session("Older", new DateTime(2026, 1, 1, 9, 0, 0)), "hash-a");
        await archive.SaveSessionAsync(Session("Newer", new DateTime(2026, 1, 2, 9, 0, 0)), "hash-a");
        await archive.SaveSessionAsync(Session("Other technician", new DateTime(2026, 1, 3, 9, 0, 0)), "hash-b");

        var mine = await archive.ListSessionsAsync("hash-a");
        // A hash with no saved sessions yields an empty list rather than an error.
        var wrong = await archive.ListSessionsAsync("hash-c");

        Assert.Equal(["Newer", "Older"], mine.Select(s => s.Title));
        Assert.Equal(["Get-PhysicalDisk"], mine[0].Messages.Single().Commands);
        Assert.Equal(72, mine[0].HealthScore);
        Assert.Empty(wrong);
        // Every file in the folder is read back, and none may contain a session title as plain
        // text.
        Assert.All(Directory.GetFiles(_folder), f => Assert.DoesNotContain("Newer", File.ReadAllText(f)));
    }

    private static ArchivedSessionRecord Session(string title, DateTime createdAt) => new()
    {
        Title = title,
        CreatedAt = createdAt,
        HealthScore = 72,
        Messages = [new ArchivedMessageRecord { Role = "assistant", Content = "Disk check", Commands = ["Get-PhysicalDisk"] }],
    };
}
