using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// One named group of expansion slots (for example eight M.2 slots with two
/// free).
/// </summary>
public sealed class ExpansionSlotGroup
{
    /// <summary>The group's shared category.</summary>
    public ExpansionSlotCategory Category { get; init; }

    /// <summary>Slots in the group.</summary>
    public int Total { get; init; }

    /// <summary>Slots with nothing installed.</summary>
    public int Free { get; init; }

    /// <summary>The individual slot designations; may be empty when no names were reported.</summary>
    public IReadOnlyList<string> Designations { get; init; } = Array.Empty<string>();

    /// <summary>Caveat shown with the group; null when there is none.</summary>
    public string? Note { get; init; }

    /// <summary>The group's wording ("M.2", "SATA", "Drive bays", "Memory slots", "PCIe x16", "Other").</summary>
    public string CategoryText => Category switch
    {
        ExpansionSlotCategory.M2 => "M.2",
        ExpansionSlotCategory.Sata => "SATA",
        ExpansionSlotCategory.DriveBay => "Drive bays",
        ExpansionSlotCategory.MemorySlot => "Memory slots",
        ExpansionSlotCategory.PcieX16 => "PCIe x16",
        _ => "Other",
    };

    /// <summary>"2 of 8 free" — the free count and then the total.</summary>
    public string CountText => $"{Free.ToString(CultureInfo.InvariantCulture)} of "
                               + $"{Total.ToString(CultureInfo.InvariantCulture)} free";

    /// <summary>"PCIEX16_1, PCIEX16_2" or "-" when no slots were named.</summary>
    public string DesignationText =>
        Designations.Count > 0 ? string.Join(", ", Designations) : "-";
}

/// <summary>
/// What the device offers for future expansion — per-category slot groups
/// with their free and total counts.
/// </summary>
public sealed class ExpansionSlotInfo
{
    /// <summary>Why collection failed; null when there were groups.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>The slot groups; empty when <see cref="UnavailableReason"/> is set.</summary>
    public IReadOnlyList<ExpansionSlotGroup> Groups { get; init; } = Array.Empty<ExpansionSlotGroup>();

    /// <summary>Local time the snapshot was taken.</summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>True when at least one group was collected.</summary>
    public bool HasData => Groups.Count > 0;

    /// <summary>Slots across all groups.</summary>
    public int TotalSlots => Groups.Sum(g => g.Total);

    /// <summary>Free slots across all groups.</summary>
    public int TotalFree => Groups.Sum(g => g.Free);

    /// <summary>The group of one category, or null when that category has no group.</summary>
    public ExpansionSlotGroup? Find(ExpansionSlotCategory category) =>
        Groups.FirstOrDefault(g => g.Category == category);

    /// <summary>Free slots in one category, or null when that category has no group.</summary>
    public int? FreeSlots(ExpansionSlotCategory category) => Find(category)?.Free;

    /// <summary>Total slots in one category, or null when that category has no group.</summary>
    public int? TotalSlotsIn(ExpansionSlotCategory category) => Find(category)?.Total;

    /// <summary>The summed (free, total) across several categories, or null when none of them has a group.</summary>
    public (int Free, int Total)? Combine(params ExpansionSlotCategory[] categories)
    {
        // A null array throws; an empty array matches no group and returns null.
        ArgumentNullException.ThrowIfNull(categories);
        int free = 0, total = 0;
        bool any = false;
        foreach (var category in categories)
        {
            // Find takes the first group of a category, so a later duplicate group of the same
            // category is never counted. A category passed twice is added twice.
            var group = Find(category);
            if (group is null) continue;
            // This flag keeps "no group at all" (null) apart from groups that exist but hold no
            // slots, which return (0, 0).
            any = true;
            total += group.Total;
            free += group.Free;
        }
        // M.2 with 2 of 8 free and SATA with 1 of 4 free combine to (3, 12); the tuple order is
        // free first, then total.
        return any ? (free, total) : null;
    }

    /// <summary>"M.2: 2 of 8 free" style lines, one per group in order; empty when there are none.</summary>
    public IReadOnlyList<string> GroupLines =>
        Groups.Select(g => $"{g.CategoryText}: {g.CountText}").ToList();

    /// <summary>Builds a record for a collection pass that failed.</summary>
    public static ExpansionSlotInfo Unavailable(string reason, DateTime collectedAt) =>
        new() { UnavailableReason = reason, CollectedAt = collectedAt };
}
