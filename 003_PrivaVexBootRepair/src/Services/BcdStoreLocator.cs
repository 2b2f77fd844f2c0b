using System;
using System.Collections.Generic;
using System.IO;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Existence-only discovery of BCD store candidates on locally mounted fixed volumes.
/// The locator does NOT invent hidden volume mounts: the EFI
/// System Partition is never assigned a drive letter here — only fixed volumes that already
/// report a root directory are probed, and only by checking the well-known BCD paths.
/// </summary>
public sealed class BcdStoreLocator
{
    /// <summary>Locates BCD files on the current ESP volume(s) and fixed system volume roots.</summary>
    public IReadOnlyList<BcdStoreCandidate> Locate()
    {
        var candidates = new List<BcdStoreCandidate>();
        // Case-insensitive like Windows paths; a path found twice is listed once, and the ESP pass
        // runs first so its Kind wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ESP BCD stores appear under already-exposed EFI volume roots (e.g. \\?\Volume{guid}\EFI).
        foreach (var root in VolumeEnumerator.EnumerateVolumes())
        {
            // For a root such as "C:\" this gives "C:\EFI\Microsoft\Boot\BCD".
            var esp = Path.Combine(root, @"EFI\Microsoft\Boot\BCD");
            if (File.Exists(esp) && seen.Add(esp))
            {
                candidates.Add(new BcdStoreCandidate { Path = esp, Kind = "ESP", VolumePath = root });
            }
        }

        // Non-ESP (system volume) BCD stores live on mounted fixed volumes with a real root.
        foreach (var fixedRoot in EnumerateFixedRoots())
        {
            // For a root such as "D:\" this gives "D:\Boot\BCD".
            var bcd = Path.Combine(fixedRoot, @"Boot\BCD");
            if (File.Exists(bcd) && seen.Add(bcd))
            {
                candidates.Add(new BcdStoreCandidate { Path = bcd, Kind = "System volume", VolumePath = fixedRoot });
            }
        }

        // Empty, never null, when no store is found.
        return candidates;
    }

    /// <summary>
    /// Enumerates the roots of mounted fixed volumes only. Non-fixed media and volumes that are
    /// not ready are skipped.
    /// </summary>
    private static List<string> EnumerateFixedRoots()
    {
        var roots = new List<string>();
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return roots; // Volume enumeration failed wholesale — caller sees an empty list.
        }

        foreach (var drive in drives)
        {
            // Removable, network, optical and RAM drives are never probed.
            if (drive.DriveType != DriveType.Fixed)
            {
                continue;
            }
            try
            {
                // IsReady can throw, which is why it sits inside the try.
                if (!drive.IsReady)
                {
                    continue; // Unmounted or sleeping volume.
                }
                // Name is the root directory form, such as "C:\".
                roots.Add(drive.Name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One unreadable volume must not sink the locator — skip it and keep scanning.
            }
        }

        return roots;
    }
}
