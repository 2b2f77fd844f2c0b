/*
 * Searches the lettered volumes of a disk for .vhd and .vhdx image files with a bounded, shallow
 * scan: each volume root and its immediate subdirectories are listed, and nothing deeper. The
 * DiskLayout overload narrows the disk to the root paths of volumes that have a letter and a
 * non-blank root. ScanVolume then gives each volume its own time budget, a 256-directory cap and a
 * 50,000-file cap, and stops that volume as soon as any limit is hit. Results keep discovery order
 * and are deduplicated case-insensitively across all volumes. Listing is passed in as delegates,
 * so the traversal can run against a fake tree.
 */
using System.Diagnostics;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

public static class VirtualDiskFileScanner
{
    public static readonly IReadOnlyList<string> Extensions =
        Array.AsReadOnly(new[] { ".vhd", ".vhdx" });

    // Bounds both shallow-root junctions and dense no-junction test trees.
    public const int MaxDirectoriesPerVolume = 256;
    /// <summary>
    /// Counts every file listed on the volume, not only image files.
    /// </summary>
    public const int MaxFilesPerVolume = 50_000;
    public static readonly TimeSpan DefaultBudgetPerVolume = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Uses the real file system and a two-second budget per volume.
    /// </summary>
    public static IReadOnlyList<string> FindVirtualDiskFiles(DiskLayout disk)
    {
        return FindVirtualDiskFiles(disk, ListDirectoryFiles, ListSubdirectories, DefaultBudgetPerVolume);
    }

    public static IReadOnlyList<string> FindVirtualDiskFiles(
        DiskLayout disk,
        Func<string, IReadOnlyList<string>> listDirectoryFiles,
        Func<string, IReadOnlyList<string>> listSubdirectories,
        TimeSpan budgetPerVolume)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(listDirectoryFiles);
        ArgumentNullException.ThrowIfNull(listSubdirectories);
        return FindVirtualDiskFiles(
            disk.Volumes.Where(volume => volume.HasLetter && !string.IsNullOrWhiteSpace(volume.RootPath))
                .Select(volume => volume.RootPath)
                .ToList(),
            listDirectoryFiles,
            listSubdirectories,
            budgetPerVolume);
    }

    public static IReadOnlyList<string> FindVirtualDiskFiles(
        IReadOnlyList<string> volumeRoots,
        Func<string, IReadOnlyList<string>> listDirectoryFiles,
        Func<string, IReadOnlyList<string>> listSubdirectories,
        TimeSpan budgetPerVolume)
    {
        ArgumentNullException.ThrowIfNull(volumeRoots);
        ArgumentNullException.ThrowIfNull(listDirectoryFiles);
        ArgumentNullException.ThrowIfNull(listSubdirectories);
        var found = new List<string>();
        // Shared across all roots, so a path reached from two roots is reported once, regardless
        // of letter case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in volumeRoots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            ScanVolume(root, listDirectoryFiles, listSubdirectories, budgetPerVolume, found, seen);
        }
        return found;
    }

    /// <summary>
    /// Path.GetExtension takes only the last extension, so "a.VHD" matches but "a.vhdx.bak" does
    /// not.
    /// </summary>
    public static bool IsVirtualDiskFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var extension = Path.GetExtension(path);
        foreach (var known in Extensions)
            if (string.Equals(extension, known, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void ScanVolume(
        string root,
        Func<string, IReadOnlyList<string>> listDirectoryFiles,
        Func<string, IReadOnlyList<string>> listSubdirectories,
        TimeSpan budgetPerVolume,
        List<string> found,
        HashSet<string> seen)
    {
        // A new stopwatch per volume means a slow volume cannot use up the time of the next one.
        var stopwatch = Stopwatch.StartNew();
        var directories = 0;
        var files = 0;
        var expired = false;
        ScanDirectory(root, includeSubdirectories: true);

        void ScanDirectory(string directory, bool includeSubdirectories)
        {
            // Once expired is set, every later call returns at once. The directory cap is checked
            // before incrementing, so at most 256 directories are listed per volume.
            if (expired || stopwatch.Elapsed > budgetPerVolume ||
                directories >= MaxDirectoriesPerVolume)
            {
                expired = true;
                return;
            }
            directories++;

            IReadOnlyList<string> directoryFiles;
            // A listing that throws is treated as empty, so one unreadable directory does not end
            // the volume's scan.
            try { directoryFiles = listDirectoryFiles(directory); }
            catch (Exception)
            {
                // Root/System Volume Information is commonly access-denied or not a directory.
                directoryFiles = Array.Empty<string>();
            }
            foreach (var file in directoryFiles)
            {
                files++;
                // The counter rises before the check, so the 50,001st file stops the scan without
                // being examined, and the rest of that directory is skipped.
                if (files > MaxFilesPerVolume || stopwatch.Elapsed > budgetPerVolume)
                {
                    expired = true;
                    return;
                }
                // seen.Add returns false for a path already recorded, which keeps duplicates out
                // of found.
                if (IsVirtualDiskFile(file) && seen.Add(file))
                    found.Add(file);
            }

            // Subdirectories are scanned with includeSubdirectories false, so only the root lists
            // its children.
            if (!includeSubdirectories || expired) return;
            IReadOnlyList<string> subdirectories;
            try { subdirectories = listSubdirectories(directory); }
            catch (Exception)
            {
                subdirectories = Array.Empty<string>();
            }
            foreach (var subdirectory in subdirectories)
            {
                // Stops the loop itself once a limit is reached, instead of making one more doomed
                // call for each remaining subdirectory.
                if (stopwatch.Elapsed > budgetPerVolume ||
                    directories >= MaxDirectoriesPerVolume)
                {
                    expired = true;
                    return;
                }
                // One shallow level across the whole volume; image directories
                // deeper than the root are rare and this keeps the scan bounded.
                ScanDirectory(subdirectory, includeSubdirectories: false);
            }
        }
    }

    /// <summary>
    /// Returns an empty list when the directory does not exist, rather than letting GetFiles throw.
    /// </summary>
    private static IReadOnlyList<string> ListDirectoryFiles(string directory)
        => Directory.Exists(directory) ? Directory.GetFiles(directory) : Array.Empty<string>();

    private static IReadOnlyList<string> ListSubdirectories(string directory)
        => Directory.Exists(directory) ? Directory.GetDirectories(directory) : Array.Empty<string>();
}
