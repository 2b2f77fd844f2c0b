using System.Collections.Generic;

namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// The facts about one drive that health evaluation works from.
/// </summary>
/// <param name="SmartAvailable">Whether the drive exposed readable SMART data at all.</param>
/// <param name="UnavailableReason">Plain-language reason when it did not; <c>null</c> when available.</param>
/// <param name="IsSolidState">Solid-state detection; <c>null</c> when the drive did not report it.</param>
/// <param name="AtaAttributes">Decoded ATA SMART attributes, or <c>null</c> when not applicable.</param>
/// <param name="Nvme">NVMe health metrics, or <c>null</c> for non-NVMe drives.</param>
/// <param name="PowerOnHours">Normalised power-on hours when the drive reported them directly.</param>
/// <param name="ScsiFailurePredicted">SCSI failure prediction flag, where applicable.</param>
/// <param name="PowerOnHoursRuleNote">Note about how power-on hours were normalised, if any.</param>
/// <param name="Rpm">Nominal rotation rate (RPM); <c>null</c> when unknown, SSD, or not reported.</param>
public sealed record DiskHealthInput(
    bool SmartAvailable,
    string? UnavailableReason,
    bool? IsSolidState,
    IReadOnlyList<SmartAttribute>? AtaAttributes,
    NvmeSmartData? Nvme,
    long? PowerOnHours,
    bool? ScsiFailurePredicted = null,
    string? PowerOnHoursRuleNote = null,
    int? Rpm = null);
