namespace PrivaVex.Migration.ViewModels;

/// <summary>
/// One row of the Review screen's partition-map preview: an "as is"
/// partition, a resized copy, the unallocated grow space, or an unselected partition left
/// behind. Pre-formatted for display; view-bound, never persisted.
/// </summary>
public sealed class PartitionMapRow
{
    /// <summary>Gets the display label, e.g. "Partition 3 EFI system partition" or "Unallocated (grow)".</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Gets the pre-formatted size text (drive-letter sizes), e.g. "259 MB" or "107 GB".</summary>
    public string SizeText { get; init; } = string.Empty;

    /// <summary>Gets the pre-formatted target-offset text, e.g. "822 MB"; empty for the grow row.</summary>
    public string OffsetText { get; init; } = string.Empty;

    /// <summary>Gets the secondary note for the row; empty when none applies.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>Gets a value indicating whether this row is the target-only unallocated-grow segment.</summary>
    public bool IsGrow { get; init; }

    /// <summary>Gets a value indicating whether this row is a left-behind unselected partition.</summary>
    public bool IsLeftover { get; init; }
}
