using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.ViewModels;

/// <summary>
/// A disk as shown in one of the source/destination selection columns. Adds the
/// presentation-only flags the view binds to; the underlying DiskLayout is untouched.
/// </summary>
public sealed class DiskListItem
{
    /// <summary>
    /// A null layout throws here, so every property below can read Layout without checks.
    /// </summary>
    public DiskListItem(DiskLayout layout)
    {
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
    }

    public DiskLayout Layout { get; }

    /// <summary>Running OS disk.</summary>
    public bool IsSystemDisk => Layout.IsSystemDisk;

    /// <summary>Contains a Windows installation (system or offline) - valid as a Migrate source.</summary>
    public bool HasWindowsInstallation => Layout.HasWindowsInstallation;

    /// <summary>
    /// Recommended Migrate source: the disk that actually holds a Windows installation.
    /// </summary>
    public bool IsRecommendedSource => Layout.HasWindowsInstallation;

    public bool HasBadge => Layout.IsSystemDisk;

    public string BadgeText => Layout.IsSystemDisk ? "SYSTEM" : string.Empty;

    /// <summary>Small badge shown on the OS disk's card.</summary>
    public bool HasOsBadge => Layout.HasWindowsInstallation;

    /// <summary>Text of the badge shown on the OS disk's card.</summary>
    public string OsBadgeText => Layout.HasWindowsInstallation ? "OS DISK" : string.Empty;

    /// <summary>
    /// One-line note under a card in the source list, explaining whether the disk
    /// can be used as the source.
    /// </summary>
    public string SourceNoteText
    {
        get
        {
            // Windows is checked first, so a system disk that holds Windows gets the recommended
            // note rather than the system-disk note.
            if (Layout.HasWindowsInstallation)
            {
                return "Contains a Windows installation - recommended source.";
            }

            return Layout.IsSystemDisk
                ? "Running system disk, but no Windows installation was detected."
                : "No Windows installation found - cannot be used as the source.";
        }
    }

    /// <summary>
    /// Invariant culture keeps the disk number free of locale digit formatting. The three parts are
    /// joined by dashes padded with two spaces.
    /// </summary>
    public string Title =>
        "Disk " + Layout.Number.ToString(CultureInfo.InvariantCulture) + "  -  " + Layout.StyleText + "  -  " + Layout.TotalSizeText;

    public string Details
    {
        get
        {
            var count = Layout.Partitions.Count.ToString(CultureInfo.InvariantCulture) + " partition(s)";
            // Only volumes with a letter are listed. With none, Details is just the count, such as
            // "3 partition(s)".
            var letters = Layout.Volumes.Where(v => v.HasLetter).Select(v => v.Letter).ToList();
            return letters.Count == 0 ? count : count + "  -  " + string.Join(", ", letters);
        }
    }

    /// <summary>
    /// One entry per partition: its number and kind, comma-separated.
    /// </summary>
    public string PartitionSummary
    {
        get
        {
            // An empty list yields explicit text rather than an empty summary.
            if (Layout.Partitions.Count == 0)
            {
                return "No partitions.";
            }

            var cells = new List<string>(Layout.Partitions.Count);
            foreach (var p in Layout.Partitions)
            {
                // Partition number 2 gives a cell starting "P2 ", followed by the kind's name.
                cells.Add("P" + p.PartitionNumber.ToString(CultureInfo.InvariantCulture) + " " + p.Kind.ToString());
            }

            return string.Join(", ", cells);
        }
    }
}
