using PrivaVex.Core.Smbios;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// Processor characteristics for the Device Details CPU card. Nullable fields
/// are turned into display text by the properties below; a missing value shows
/// as unavailable rather than a guess.
/// </summary>
public sealed class CpuInfo
{
    /// <summary>Friendly processor name.</summary>
    public string? Name { get; init; }

    /// <summary>Physical core count.</summary>
    public int? Cores { get; init; }

    /// <summary>Logical processor (thread) count.</summary>
    public int? Threads { get; init; }

    /// <summary>Advertised base clock in MHz (WMI 'MaxClockSpeed').</summary>
    public int? BaseClockMhz { get; init; }

    /// <summary>
    /// Current clock in MHz. Null when no source reports it.
    /// </summary>
    public int? CurrentClockMhz { get; init; }

    /// <summary>
    /// Current CPU load as a percent. Null when unavailable.
    /// </summary>
    public double? UtilizationPercent { get; init; }

    /// <summary>
    /// Where <see cref="UtilizationPercent"/> came from.
    /// </summary>
    public string? UtilizationSource { get; init; }

    /// <summary>SMBIOS Type 4 'Socket Designation'.</summary>
    public string? SocketDesignation { get; init; }

    /// <summary>
    /// Maximum supported RAM in bytes.
    /// </summary>
    public long? MaxSupportedRamBytes { get; init; }

    /// <summary>
    /// Reason the card reports the value unavailable.
    /// </summary>
    public string? UnavailableReason { get; init; }

    /// <summary>
    /// When this record was collected.
    /// </summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>True when at least one processor value was reported.</summary>
    public bool HasAnyValue =>
        Name is not null || Cores is not null || Threads is not null || BaseClockMhz is not null
        || CurrentClockMhz is not null || UtilizationPercent is not null || SocketDesignation is not null
        || MaxSupportedRamBytes is not null;

    /// <summary>Display text for <see cref="Name"/>, with the unavailable fallback.</summary>
    public string NameText => DisplayText.Or(Name);

    /// <summary>Display text for core / thread count; "unavailable" unless both are known.</summary>
    public string CoresText =>
        Cores is { } cores && Threads is { } threads
            ? cores.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " cores / " + threads.ToString(System.Globalization.CultureInfo.InvariantCulture) + " threads"
            : "unavailable";

    /// <summary>
    /// Display text for <see cref="BaseClockMhz"/>; labelled (WMI) because it is
    /// the advertised base clock, not the live frequency.
    /// </summary>
    public string BaseClockText =>
        BaseClockMhz is { } mhz
            ? mhz.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz (WMI)"
            : "unavailable";

    /// <summary>Display text for <see cref="CurrentClockMhz"/>.</summary>
    public string CurrentClockText =>
        CurrentClockMhz is { } mhz
            ? mhz.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz"
            : "unavailable";

    /// <summary>Display text for <see cref="SocketDesignation"/>.</summary>
    public string SocketText => DisplayText.Or(SocketDesignation);

    /// <summary>Display text for <see cref="MaxSupportedRamBytes"/>.</summary>
    public string MaxRamText => DisplayText.Bytes(MaxSupportedRamBytes);

    /// <summary>Display text for <see cref="UtilizationPercent"/>.</summary>
    public string UtilizationText => DisplayText.Percent(UtilizationPercent);

    /// <summary>
    /// The state the CPU card shows when the collector could not read anything
    /// at all. Every field stays null and <paramref name="reason"/> is kept in
    /// <see cref="UnavailableReason"/>.
    /// </summary>
    public static CpuInfo Unavailable(string reason, DateTime collectedAt) =>
        new() { UnavailableReason = reason, CollectedAt = collectedAt };
}
