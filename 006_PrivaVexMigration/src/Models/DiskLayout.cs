namespace PrivaVex.Migration.Models;

public sealed class DiskLayout
{
    public string DevicePath { get; init; } = string.Empty;
    public int Number { get; init; }
    public PartitionStyle Style { get; init; }
    public uint SectorSize { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>
    /// The usable end of the disk in bytes when one was reported; 0 otherwise.
    /// <see cref="CapacityBytes"/> prefers it over <see cref="TotalBytes"/>.
    /// </summary>
    public long UsableEndBytes { get; init; }
    public bool IsSystemDisk { get; init; }
    // Windows reports these separately: a disk can be dynamic/logical-disk-manager
    // without being a system/boot disk, and callers must not infer one from the
    // other.
    public bool IsDynamicDisk { get; init; }
    public IReadOnlyList<SourcePartition> Partitions { get; init; } = Array.Empty<SourcePartition>();
    public IReadOnlyList<VolumeInfo> Volumes { get; init; } = Array.Empty<VolumeInfo>();
    /// <summary>
    /// A sector size of 4096 or more counts as 4K native. Both 512 and an unset 0 do not.
    /// </summary>
    public bool Is4KNative => SectorSize >= 4096;
    /// <summary>
    /// True if either a volume reports Windows or a partition is classified as Windows. The two
    /// sources are not required to agree.
    /// </summary>
    public bool HasWindowsInstallation
        => FindWindowsVolume() is not null || Partitions.Any(p => p.Kind == PartitionKind.Windows);

    // The usable extent of the disk: the reported usable end when there is one,
    // otherwise the geometry total.
    public long CapacityBytes => UsableEndBytes > 0 ? UsableEndBytes : TotalBytes;
    /// <summary>
    /// Only partition sizes are summed, so gaps and unpartitioned space are left out and the total
    /// can be below CapacityBytes.
    /// </summary>
    public long TotalPartitionBytes => Partitions.Sum(p => p.SizeBytes);

    /// <summary>
    /// Returns the first match, or null when no partition has that number.
    /// </summary>
    public SourcePartition? FindPartitionByNumber(int partitionNumber)
        => Partitions.FirstOrDefault(p => p.PartitionNumber == partitionNumber);

    public VolumeInfo? FindWindowsVolume()
        => Volumes.FirstOrDefault(v => v.ContainsWindows);

    /// <summary>
    /// Any style other than Mbr or Gpt, including an unset value, shows as "Raw".
    /// </summary>
    public string StyleText => Style switch
    {
        PartitionStyle.Mbr => "MBR",
        PartitionStyle.Gpt => "GPT",
        _ => "Raw",
    };

    public string TotalSizeText => FormatBytes(TotalBytes);

    /// <summary>
    /// Uses binary units (1024) and the invariant culture, so the text is the same on every locale.
    /// Zero or negative gives "0 B". For example, 1,610,612,736 gives "1.5 GB", 536,870,912 gives
    /// "512 MB", and 100 bytes gives "0 MB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";

        var gb = bytes / 1024.0 / 1024.0 / 1024.0;
        if (gb >= 1024)
            return (gb / 1024.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " TB";

        if (gb >= 1)
            return gb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " GB";

        return (bytes / 1024.0 / 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }
}
