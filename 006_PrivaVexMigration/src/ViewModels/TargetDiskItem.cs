using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.ViewModels;

/// <summary>
/// Wraps a candidate <see cref="DiskListItem"/> with the hard-rule refusals that apply
/// to the active migration's source disk. Binds to the "Select target" <c>ListView</c>.
/// </summary>
public sealed class TargetDiskItem
{
    /// <summary>Initializes a new <see cref="TargetDiskItem"/> wrapping the specified disk and refusals.</summary>
    public TargetDiskItem(DiskListItem disk, IReadOnlyList<TargetRuleRefusal> refusals)
    {
        // A null disk is rejected here so that Title and Details never need their own null checks.
        Disk = disk ?? throw new ArgumentNullException(nameof(disk));
        // A null refusal list becomes an empty one, so the disk counts as acceptable rather than
        // failing when a refusal property is read.
        Refusals = refusals ?? Array.Empty<TargetRuleRefusal>();
    }

    /// <summary>Gets the underlying physical disk.</summary>
    public DiskListItem Disk { get; }

    /// <summary>Gets refusals that prevent selecting this disk as a target.</summary>
    public IReadOnlyList<TargetRuleRefusal> Refusals { get; }

    /// <summary>Gets a value indicating whether any refusal blocks selection.</summary>
    public bool IsRefused => Refusals.Count > 0;

    /// <summary>Gets a value indicating whether the disk may be selected.</summary>
    public bool IsAcceptable => Refusals.Count == 0;

    /// <summary>Gets a value indicating whether any refusal messages exist.</summary>
    public bool HasRefusals => Refusals.Count > 0;

    /// <summary>Gets plain refusal messages for accessible binding strings.</summary>
    public IReadOnlyList<string> RefusalMessages => Refusals.Select(r => r.Message).ToList();

    /// <summary>Gets the disk's display title (e.g. "Disk 1 — Samsung 500G — 120 GB").</summary>
    public string Title => Disk.Title;

    /// <summary>Gets the disk's interface/status detail line (e.g. "NVMe  ·  Online").</summary>
    public string Details => Disk.Details;
}
