using System;
using System.Globalization;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// The primary adapter's identity, driver, VRAM and live load/temperature.
/// </summary>
public sealed class GpuInfo
{
    /// <summary>Adapter name; null when nothing was reported.</summary>
    public string? Name { get; init; }

    /// <summary>Driver version; null when not reported.</summary>
    public string? DriverVersion { get; init; }

    /// <summary>Driver date string; null when not reported.</summary>
    public string? DriverDate { get; init; }

    /// <summary>Statically reported dedicated video memory; null when not reported.</summary>
    public long? StaticVramBytes { get; init; }

    /// <summary>Adapter memory budget; null when not reported.</summary>
    public long? BudgetBytes { get; init; }

    /// <summary>VRAM total the usage is measured against; null when no source produced a value.</summary>
    public long? VramTotalBytes { get; init; }

    /// <summary>Live dedicated VRAM usage; null when not reported.</summary>
    public long? VramUsedBytes { get; init; }

    /// <summary>Live shared-system-memory usage by the GPU; null when not reported.</summary>
    public long? VramSharedBytes { get; init; }

    /// <summary>Which source <see cref="VramTotalBytes"/> came from.</summary>
    public VramSource VramSource { get; init; }

    /// <summary>True when the VRAM total is approximate (the UI shows a "≈" prefix).</summary>
    public bool IsVramApproximate { get; init; }

    /// <summary>True when the reported adapter memory is capped at 4 GB; the panel annotates accordingly.</summary>
    public bool HasAdapterRamLimit { get; init; }

    /// <summary>Aggregate GPU utilization; null when not reported.</summary>
    public double? UtilizationPercent { get; init; }

    /// <summary>GPU temperature in °C; null when no sensor was found.</summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>Why utilization has no value; null when <see cref="UtilizationPercent"/> is present.</summary>
    public string? UtilizationUnavailableReason { get; init; }

    /// <summary>Why VRAM has no value; null when it is present.</summary>
    public string? VramUnavailableReason { get; init; }

    /// <summary>Why temperature has no value; null when <see cref="TemperatureCelsius"/> is present.</summary>
    public string? TemperatureUnavailableReason { get; init; }

    /// <summary>Why collection failed entirely; null when there was data.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Local time the snapshot was taken.</summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>VRAM used as a percentage of total, clamped to [0..100]; null unless the total is positive and the usage is known.</summary>
    public double? VramUsedPercent =>
        VramTotalBytes is > 0 && VramUsedBytes is { } used ? Math.Clamp(used * 100.0 / VramTotalBytes.Value, 0, 100) : null;

    /// <summary>"Intel(R) Arc(TM) Graphics" or "unavailable".</summary>
    public string NameText => DisplayText.Or(Name);

    /// <summary>
    /// Driver version, with the driver date in parentheses when one was
    /// reported; "unavailable" when no version string was reported.
    /// </summary>
    public string DriverText =>
        !string.IsNullOrWhiteSpace(DriverVersion)
            ? DriverVersion!.Trim() + (string.IsNullOrWhiteSpace(DriverDate) ? string.Empty : $" ({DriverDate!.Trim()})")
            : DisplayText.Unavailable;

    /// <summary>VRAM total, "≈"-prefixed when <see cref="IsVramApproximate"/> is true and a total is known; "unavailable" when no positive total was reported.</summary>
    public string VramTotalText
    {
        get
        {
            // Bytes already turns a null, zero or negative total into "unavailable".
            var total = DisplayText.Bytes(VramTotalBytes);
            // The "≈" prefix is only added when a total exists, so a null total shows the plain
            // "unavailable" marker rather than "≈unavailable". A 4,294,967,296-byte approximate
            // total reads "≈4 GB".
            return IsVramApproximate && VramTotalBytes.HasValue ? "≈" + total : total;
        }
    }

    /// <summary>"512 MB" or "unavailable" when usage wasn't reported.</summary>
    public string VramUsedText => DisplayText.BytesAllowZero(VramUsedBytes);

    /// <summary>"1.2 GB" or "unavailable" when shared usage wasn't reported.</summary>
    public string VramSharedText => DisplayText.BytesAllowZero(VramSharedBytes);

    /// <summary>Annotation shown when the reported adapter memory is capped at 4 GB; empty otherwise.</summary>
    public string AdapterRamLimitText =>
        HasAdapterRamLimit ? ">4 GB reported as 4 GB — WMI limit" : string.Empty;

    /// <summary>"512 MB / 4 GB" or "unavailable" when either usage or total is missing.</summary>
    public string VramUsageText =>
        VramUsedBytes.HasValue && VramTotalBytes.HasValue
            ? $"{DisplayText.BytesAllowZero(VramUsedBytes)} / {VramTotalText}"
            : DisplayText.Unavailable;

    /// <summary>E.g. "87.5%", or "unavailable".</summary>
    public string UtilizationText => DisplayText.Percent(UtilizationPercent);

    /// <summary>"63.8 °C" or "unavailable".</summary>
    public string TemperatureText =>
        TemperatureCelsius is { } t ? t.ToString("0.#", CultureInfo.InvariantCulture) + " °C" : DisplayText.Unavailable;

    /// <summary>Builds a record for a collection pass that failed or read nothing.</summary>
    public static GpuInfo Unavailable(string reason, DateTime collectedAt) =>
        new() { UnavailableReason = reason, CollectedAt = collectedAt };
}
