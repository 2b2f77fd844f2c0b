using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// One installed memory module.
/// </summary>
public sealed class RamModule
{
    /// <summary>Module capacity in bytes; null when not reported.</summary>
    public long? CapacityBytes { get; init; }

    /// <summary>Rated module speed in MT/s; null when not reported.</summary>
    public int? SpeedMts { get; init; }

    /// <summary>The speed the module is configured to run at; null when not reported.</summary>
    public int? ConfiguredSpeedMts { get; init; }

    /// <summary>E.g. "DIMM", "SODIMM"; null when not reported.</summary>
    public string? FormFactor { get; init; }

    /// <summary>Part number, trimmed; null when not reported.</summary>
    public string? PartNumber { get; init; }

    /// <summary>Slot locator as reported; null when not reported.</summary>
    public string? DeviceLocator { get; init; }

    /// <summary>True when the module is ECC; null when unknown.</summary>
    public bool? IsEcc { get; init; }

    /// <summary>Why the module data was unavailable; null when there was data.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>"16 GB" or "unavailable".</summary>
    public string CapacityText => DisplayText.Bytes(CapacityBytes);

    /// <summary>"4800 MT/s" or "unavailable".</summary>
    public string SpeedText =>
        SpeedMts is { } s ? s.ToString(CultureInfo.InvariantCulture) + " MT/s" : DisplayText.Unavailable;

    /// <summary>"3200 MT/s" or "unavailable".</summary>
    public string ConfiguredSpeedText =>
        ConfiguredSpeedMts is { } c ? c.ToString(CultureInfo.InvariantCulture) + " MT/s" : DisplayText.Unavailable;

    /// <summary>"DIMM" or "unavailable".</summary>
    public string FormFactorText => DisplayText.Or(FormFactor);

    /// <summary>The part number, or "unavailable".</summary>
    public string PartNumberText => DisplayText.Or(PartNumber);

    /// <summary>The slot locator, or "unavailable".</summary>
    public string DeviceLocatorText => DisplayText.Or(DeviceLocator);
}

/// <summary>
/// System memory: totals and usage, installed modules, slot counts and the
/// platform's maximum capacity.
/// </summary>
public sealed class RamInfo
{
    /// <summary>Total physical memory.</summary>
    public long? TotalBytes { get; init; }

    /// <summary>Free physical memory.</summary>
    public long? AvailableBytes { get; init; }

    /// <summary>Used physical memory.</summary>
    public long? UsedBytes { get; init; }

    /// <summary>Used memory as a percentage of the total.</summary>
    public double? UsedPercent { get; init; }

    /// <summary>Sum of every module's capacity.</summary>
    public long? ModuleSumBytes { get; init; }

    /// <summary>Number of populated memory modules.</summary>
    public int? ModuleCount { get; init; }

    /// <summary>Total RAM slots on the device; null when unknown.</summary>
    public int? SlotTotal { get; init; }

    /// <summary>Free RAM slots; null when unknown.</summary>
    public int? SlotFree { get; init; }

    /// <summary>True when the firmware slot count disagrees with the modules actually found; see <see cref="SlotCaveatText"/>.</summary>
    public bool SlotDataInconsistent { get; init; }

    /// <summary>The motherboard's maximum RAM capacity; null when unknown.</summary>
    public long? PlatformMaxBytes { get; init; }

    /// <summary>True when the memory is ECC.</summary>
    public bool IsEcc { get; init; }

    /// <summary>Why the memory data was unavailable; null when there was data.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Local time the snapshot was taken.</summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>The installed modules.</summary>
    public IReadOnlyList<RamModule> Modules { get; init; } = Array.Empty<RamModule>();

    /// <summary>True when there is anything to show — at least one module or a known total.</summary>
    public bool HasAnyValue => TotalBytes.HasValue || Modules.Count > 0;

    /// <summary>E.g. "32.7 GB" or "unavailable".</summary>
    public string TotalText => DisplayText.Bytes(TotalBytes);

    /// <summary>"11.3 GB / 32.7 GB" or "unavailable" when either half was missing.</summary>
    public string UsageText =>
        UsedBytes.HasValue && TotalBytes.HasValue
            ? $"{DisplayText.Bytes(UsedBytes)} / {DisplayText.Bytes(TotalBytes)}"
            : DisplayText.Unavailable;

    /// <summary>E.g. "54.1%" or "unavailable".</summary>
    public string UsedPercentText => DisplayText.Percent(UsedPercent);

    /// <summary>"1 of 2 free" or "unavailable" when either count is missing.</summary>
    public string SlotsText =>
        SlotFree is { } f && SlotTotal is { } t
            ? $"{f.ToString(CultureInfo.InvariantCulture)} of {t.ToString(CultureInfo.InvariantCulture)} free"
            : DisplayText.Unavailable;

    /// <summary>E.g. "32 GB" or "unavailable".</summary>
    public string PlatformMaxText => DisplayText.Bytes(PlatformMaxBytes);

    /// <summary>"2 installed" or "unavailable".</summary>
    public string ModuleCountText =>
        ModuleCount is { } c ? c.ToString(CultureInfo.InvariantCulture) + " installed" : DisplayText.Unavailable;

    /// <summary>
    /// The caveat the panel prints when <see cref="SlotDataInconsistent"/>
    /// is set; empty otherwise.
    /// </summary>
    public string SlotCaveatText => SlotDataInconsistent
        ? "Firmware slot count disagrees with the detected modules; showing the detected values."
        : string.Empty;

    /// <summary>Builds a record for a collection pass that failed or read nothing.</summary>
    public static RamInfo Unavailable(string reason, DateTime collectedAt) =>
        new() { UnavailableReason = reason, CollectedAt = collectedAt };
}
