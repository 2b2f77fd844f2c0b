using PrivaVex.Core.Diagnostics;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// Everything one Device Details refresh produces, in a single immutable value
/// the view can bind to. The hardware-inventory sections stay independent, so
/// each section is its own property rather than one all-or-nothing record.
/// <see cref="Error"/> carries any failure, in the shared <see cref="SectionError"/>
/// shape every screen uses.
/// </summary>
public sealed class DeviceDetailsSnapshot
{
    /// <summary>
    /// The failure the refresh reported, if any. An all-empty inventory snapshot
    /// is not an error by itself — that is the normal "empty" state.
    /// </summary>
    public SectionError? Error { get; init; }

    /// <summary>Wall-clock time the snapshot was taken.</summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>True when no usable hardware information was collected.</summary>
    public bool IsEmpty =>
        !Identity.HasAnyValue && !Cpu.HasAnyValue && Gpus.Count == 0
        && !Ram.HasAnyValue && Drives.Count == 0 && !Slots.HasData;

    /// <summary>Drives flagged as solid state.</summary>
    public IReadOnlyList<StorageDriveInfo> Ssds => Drives.Where(d => d.IsSolidState).ToList();

    /// <summary>Drives not flagged as solid state.</summary>
    public IReadOnlyList<StorageDriveInfo> Hdds => Drives.Where(d => !d.IsSolidState).ToList();

    /// <summary>Whether any candidate carries an applicable opportunity band and is not muted.</summary>
    public bool HasOpportunities =>
        Candidates.Any(c => !c.IsMuted && c.Band != UpgradeBand.NotApplicable);

    /// <summary>
    /// The section defaults are empty objects and lists, so IsEmpty, Ssds and Hdds can be read on a
    /// snapshot that sets none of them. Candidates do not count toward IsEmpty.
    /// </summary>
    public DeviceIdentityInfo Identity { get; init; } = new();

    public CpuInfo Cpu { get; init; } = new();

    public IReadOnlyList<GpuInfo> Gpus { get; init; } = [];

    public RamInfo Ram { get; init; } = new();

    /// <summary>
    /// Ssds and Hdds build a new list from Drives on every read. Together they always cover every
    /// drive, split by IsSolidState.
    /// </summary>
    public IReadOnlyList<StorageDriveInfo> Drives { get; init; } = [];

    /// <summary>
    /// Slots counts toward IsEmpty through HasData, not HasAnyValue like the other sections.
    /// </summary>
    public ExpansionSlotInfo Slots { get; init; } = new();

    /// <summary>Ranked upgrade candidates.</summary>
    public IReadOnlyList<UpgradeCandidate> Candidates { get; init; } = [];
}
