using System;
using System.Collections.Generic;
using System.Globalization;
using PrivaVex.Core.Models;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// Storage for one physical disk — capacity, volume usage, media and
/// connection type, health and SMART-style counters.
/// </summary>
public sealed class StorageDriveInfo
{
    /// <summary>The physical disk number.</summary>
    public int DiskNumber { get; init; }

    /// <summary>Disk model, trimmed; null when not reported.</summary>
    public string? Model { get; init; }

    /// <summary>Disk capacity; null when not reported.</summary>
    public long? CapacityBytes { get; init; }

    /// <summary>Used bytes across the disk's volumes; null when unknown.</summary>
    public long? UsedBytes { get; init; }

    /// <summary>Free bytes across the disk's volumes; null when unknown.</summary>
    public long? AvailableBytes { get; init; }

    /// <summary>Used space as a percentage of capacity; null when unknown.</summary>
    public double? UsedPercent { get; init; }

    /// <summary>Whether the medium is a hard disk or solid-state.</summary>
    public DiskMediaType MediaType { get; init; }

    /// <summary>Interface technology, e.g. "NVMe", "SATA", "USB"; null when unknown.</summary>
    public string? ConnectionType { get; init; }

    /// <summary>Health score 0..100; null when unknown.</summary>
    public int? HealthScore { get; init; }

    /// <summary>Remaining lifespan percentage; null when unknown.</summary>
    public int? LifespanPercent { get; init; }

    /// <summary>Spindle speed in RPM; null when not reported.</summary>
    public int? Rpm { get; init; }

    /// <summary>Drive temperature in °C; null when not reported.</summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>Power-on hours; null when not reported.</summary>
    public long? PowerOnHours { get; init; }

    /// <summary>Why used/available bytes were unavailable; null when they are present.</summary>
    public string? UsageUnavailableReason { get; init; }

    /// <summary>Why health data was unavailable; null when it is present.</summary>
    public string? HealthUnavailableReason { get; init; }

    /// <summary>Why the whole disk record was unavailable; null when there was data.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Local time the snapshot was taken.</summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>Overall health of the disk.</summary>
    public HealthStatus Health { get; init; } = HealthStatus.Unknown;

    /// <summary>Volume letters on this disk.</summary>
    public IReadOnlyList<string> VolumeLetters { get; init; } = Array.Empty<string>();

    /// <summary>True when a model or a positive capacity was reported.</summary>
    public bool HasAnyValue =>
        Model is not null || (CapacityBytes is { } c && c > 0);

    /// <summary>True for a solid-state disk.</summary>
    public bool IsSolidState => MediaType == DiskMediaType.Ssd;

    /// <summary>The model, or "unavailable".</summary>
    public string ModelText => DisplayText.Or(Model);

    /// <summary>"512 GB" or "unavailable".</summary>
    public string CapacityText => DisplayText.Bytes(CapacityBytes);

    /// <summary>"120 GB used, 392 GB free" or "unavailable" when usage or capacity is missing.</summary>
    public string UsageText =>
        UsedBytes.HasValue && CapacityBytes is > 0
            ? $"{DisplayText.Bytes(UsedBytes)} used, {DisplayText.Bytes(AvailableBytes)} free"
            : DisplayText.Unavailable;

    /// <summary>E.g. "23.4%" or "unavailable".</summary>
    public string UsedPercentText => DisplayText.Percent(UsedPercent);

    /// <summary>"HDD", "SSD" or "Unknown media".</summary>
    public string MediaTypeText => MediaType switch
    {
        DiskMediaType.Hdd => "HDD",
        DiskMediaType.Ssd => "SSD",
        _ => "Unknown media",
    };

    /// <summary>The connection type, or "unavailable".</summary>
    public string ConnectionText => DisplayText.Or(ConnectionType);

    /// <summary>The health status name.</summary>
    public string HealthText => Health.ToString();

    /// <summary>Why health data was unavailable, or empty.</summary>
    public string HealthReasonText => HealthUnavailableReason ?? string.Empty;

    /// <summary>"95 / 100" or "unavailable".</summary>
    public string HealthScoreText =>
        HealthScore is { } s ? s.ToString(CultureInfo.InvariantCulture) + " / 100" : DisplayText.Unavailable;

    /// <summary>"98%" or "unavailable".</summary>
    public string LifespanText =>
        LifespanPercent is { } l ? l.ToString(CultureInfo.InvariantCulture) + "%" : DisplayText.Unavailable;

    /// <summary>"7200 rpm" or "unavailable".</summary>
    public string RpmText =>
        Rpm is { } r ? r.ToString(CultureInfo.InvariantCulture) + " rpm" : DisplayText.Unavailable;

    /// <summary>"38 °C" or "unavailable".</summary>
    public string TemperatureText =>
        TemperatureCelsius is { } t ? t.ToString("0.#", CultureInfo.InvariantCulture) + " °C" : DisplayText.Unavailable;

    /// <summary>"1234 h" or "unavailable".</summary>
    public string PowerOnHoursText =>
        PowerOnHours is { } h ? h.ToString(CultureInfo.InvariantCulture) + " h" : DisplayText.Unavailable;

    /// <summary>"C:, D:" or "unavailable" when the disk has no volume letters.</summary>
    public string VolumeText =>
        VolumeLetters.Count > 0 ? string.Join(", ", VolumeLetters) : DisplayText.Unavailable;

    /// <summary>The model, or "Disk n" when no model was reported.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Model)
            ? "Disk " + DiskNumber.ToString(CultureInfo.InvariantCulture)
            : Model.Trim();

    /// <summary>Builds a record for a collection pass that failed or read nothing.</summary>
    public static StorageDriveInfo Unavailable(int diskNumber, string reason, DateTime collectedAt) =>
        new() { DiskNumber = diskNumber, UnavailableReason = reason, CollectedAt = collectedAt };
}
