using System.Linq;

namespace PrivaVex.BootRepair.Models;

/// <summary>Everything a detection pass discovered about the machine's boot state.</summary>
public sealed class BootDetectionReport
{
    /// <summary>
    /// Defaults to local time when the report object is built.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;

    /// <summary>"UEFI" or "Legacy BIOS", taken from the running system - never inferred from a disk.</summary>
    public string FirmwareMode { get; init; } = "Unknown";

    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();

    public IReadOnlyList<WindowsInstall> Installs { get; init; } = Array.Empty<WindowsInstall>();

    public IReadOnlyList<BcdStoreInfo> BcdStores { get; init; } = Array.Empty<BcdStoreInfo>();

    /// <summary>Every check that ran, in order, for the report.</summary>
    public IReadOnlyList<BootFinding> Findings { get; init; } = Array.Empty<BootFinding>();

    /// <summary>
    /// The counts are recomputed from Findings on every access.
    /// </summary>
    public int ErrorCount => Findings.Count(f => f.Status == FindingStatus.Error);

    public int WarningCount => Findings.Count(f => f.Status == FindingStatus.Warning);

    public int OkCount => Findings.Count(f => f.Status == FindingStatus.Ok);

    /// <summary>
    /// Only Error findings count; warnings leave this false.
    /// </summary>
    public bool HasErrors => ErrorCount > 0;

    /// <summary>A GPT disk that Windows uses but carries no EFI System Partition.</summary>
    public bool EspMissing => Disks.Any(d =>
        string.Equals(d.PartitionStyle, "GPT", StringComparison.OrdinalIgnoreCase)
        && Installs.Any(i => i.DiskNumber == d.DiskNumber)
        && d.Gpt?.HasEsp != true);

    /// <summary>True when a repair would need to create an ESP or rewrite the partition table.</summary>
    public bool RequiresDestructiveRepair => EspMissing;
}
