/*
 * Holds one disk's readings (identity, bus, media, capacity, volumes, temperature, power-on hours,
 * SMART/NVMe data and health results) in init-only properties and turns them into display strings.
 * Every property is set at construction, and the text properties recompute from them on each read,
 * so the instance holds no state beyond what it was built with. Missing nullable values become "-"
 * or "unavailable" rather than throwing. Numbers are formatted with the invariant culture, so
 * output does not change with the user's locale.
 */
using System.Globalization;
using PrivaVex.Core.Models;
using PrivaVex.Core.Native;

namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// Aggregated view model for one disk (SMART / NVMe / temperature / smartctl parsed).
/// All fields are nullable-friendly so partial reads do not poison scoring.
/// </summary>
public sealed class DiskInfo
{
    /// <summary>Physical drive number.</summary>
    public int    DiskNumber         { get; init; }

    public string DevicePath         { get; init; } = string.Empty;

    public string Model              { get; init; } = string.Empty;

    public string? Serial            { get; init; }

    public string? Firmware          { get; init; }

    public STORAGE_BUS_TYPE BusType  { get; init; }

    public DiskMediaType MediaType   { get; init; }

    public long CapacityBytes        { get; init; }

    public IReadOnlyList<string> VolumeLetters { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stays null when no score could be computed; HealthScoreText then shows "-" and
    /// HealthPercentText shows "unavailable".
    /// </summary>
    public int? HealthScore          { get; init; }

    public HealthStatus Health       { get; init; } = HealthStatus.Unknown;

    public int? LifespanPercent      { get; init; }

    /// <summary>Short label describing how LifespanPercent was derived.</summary>
    public string LifespanBasis      { get; init; } = string.Empty;

    public double? TemperatureCelsius { get; init; }

    /// <summary>Optional label indicating where the temperature was read from.</summary>
    public string? TemperatureSource { get; init; }

    public int? Rpm                   { get; init; }

    /// <summary>Power-on hours when any source cooperates; <see cref="PowerOnHoursRuleNote"/> documents fallbacks.</summary>
    public long? PowerOnHours        { get; init; }

    public string? PowerOnHoursRuleNote { get; init; }

    /// <summary>Human-readable reason when SMART/NVMe/temperature enrichment is missing.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>
    /// <c>true</c> when SMART IOCTL / NVMe health log enrichment succeeded for this disk.
    /// <c>false</c> does NOT imply the drive failed SMART.
    /// </summary>
    public bool SmartAvailable { get; init; }

    /// <summary>Richer than <see cref="SmartAvailable"/>: which capability bit explains support vs N/A.</summary>
    public AtaSmartSupport SmartSupport { get; init; }

    /// <summary>Localized shortcuts for XAML so we do not duplicate formatting logic.</summary>
    public string SmartSupportText => AtaSmartSupportText.Title(SmartSupport);

    public string SmartSupportReasonText => AtaSmartSupportText.Reason(SmartSupport);

    /// <summary>
    /// True for any SmartSupport value other than the enum's default, so the default value alone
    /// counts as having no support information.
    /// </summary>
    public bool HasSmartSupport => SmartSupport != default(AtaSmartSupport);

    public NvmeSmartData? Nvme { get; init; }

    public IReadOnlyList<SmartAttribute> Attributes { get; init; } = Array.Empty<SmartAttribute>();

    public bool HasNvme => Nvme is not null;

    public bool HasUnavailableReason => !string.IsNullOrEmpty(UnavailableReason);

    public bool HasAttributes => Attributes.Count > 0;

    public bool HasLifespan => LifespanPercent.HasValue;

    public string DisplayName
    {
        get
        {
            // A null, empty or whitespace-only model falls back to the drive number, e.g.
            // DiskNumber 3 gives "Disk 3"; otherwise the model is shown trimmed.
            if (string.IsNullOrWhiteSpace(Model))
            {
                return $"Disk {DiskNumber.ToString(CultureInfo.InvariantCulture)}";
            }

            return Model.Trim();
        }
    }

    public string SubtitleText
    {
        get
        {
            var segments = $"{MediaTypeText} - {CapacityText}";
            // RPM is appended only when it is present and positive, so a null or zero value leaves
            // just media and capacity. For example, an HDD of 4000787030016 bytes at 7200 rpm
            // gives "HDD - 3.64 TB - 7200 rpm".
            if (Rpm is { } rpm && rpm > 0)
            {
                segments = $"{segments} - {rpm.ToString(CultureInfo.InvariantCulture)} rpm";
            }

            return segments;
        }
    }

    /// <summary>
    /// Bus values without an explicit label fall back to the enum member's name.
    /// </summary>
    public string BusTypeText => DescribeBus(BusType);

    public string MediaTypeText => MediaType switch
    {
        DiskMediaType.Hdd => "HDD",
        DiskMediaType.Ssd => "SSD",
        _ => "Unknown media",
    };

    public string CapacityText => FormatBytes(CapacityBytes);

    /// <summary>
    /// Letters are joined in the order they were supplied, and an empty list shows "-".
    /// </summary>
    public string VolumeText => VolumeLetters.Count is 0 ? "-" : string.Join(", ", VolumeLetters);

    /// <summary>
    /// The "0.#" format keeps at most one decimal and drops a trailing zero, so 38.0 shows as "38
    /// °C" and 41.7 as "41.7 °C".
    /// </summary>
    public string TemperatureText =>
        TemperatureCelsius is not { } celsius
        ? "-"
        : $"{celsius.ToString("0.#", CultureInfo.InvariantCulture)} °C";

    public string TemperatureSourceText => string.IsNullOrWhiteSpace(TemperatureSource) ? "-" : TemperatureSource;

    public string RpmText =>
        Rpm is { } rpmValue
        ? $"{rpmValue.ToString(CultureInfo.InvariantCulture)} rpm"
        : "-";

    public string PowerOnHoursText =>
        PowerOnHours is { } h
        ? $"{h.ToString(CultureInfo.InvariantCulture)} h"
        : "-";

    public string HealthScoreText =>
        HealthScore is { } scoreValue
        ? $"{scoreValue.ToString(CultureInfo.InvariantCulture)} / 100"
        : "-";

    public string LifespanText =>
        LifespanPercent is { } lf
        ? $"{lf.ToString(CultureInfo.InvariantCulture)}%"
        : "-";

    /// <summary>
    /// Same score as HealthScoreText, but with a percent suffix and "unavailable" instead of "-"
    /// when missing.
    /// </summary>
    public string HealthPercentText =>
        HealthScore is { } hp
        ? $"{hp.ToString(CultureInfo.InvariantCulture)} %"
        : "unavailable";

    public string LifespanDisplayText =>
        LifespanPercent is { } lifePct
        ? $"{lifePct.ToString(CultureInfo.InvariantCulture)}%"
        : "unavailable";

    public string HealthText => Health.ToString();

    public IReadOnlyList<string> HealthReasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Reasons are joined with single spaces into one line, and an empty list gives an empty string
    /// rather than "-".
    /// </summary>
    public string HealthReasonsText =>
        HealthReasons.Count is 0 ? string.Empty : string.Join(" ", HealthReasons);

    public bool HasHealthReasons => HealthReasons.Count > 0;

    private static string FormatBytes(long bytes)
    {
        // A zero or negative capacity, such as an unread size, shows "-".
        if (bytes <= 0)
        {
            return "-";
        }

        // Divides by 1024 three times, so the "GB"/"TB" labels are binary units. For example,
        // 500107862016 bytes is about 465.76 and shows "465.8 GB".
        double gib = bytes / 1024.0 / 1024.0 / 1024.0;
        // From 1024 GiB upward the value switches to TB with up to two decimals, e.g. 3726.02 GiB
        // becomes "3.64 TB".
        if (gib < 1024.0)
        {
            return $"{gib.ToString("0.#", CultureInfo.InvariantCulture)} GB";
        }

        double tib = gib / 1024.0;
        return $"{tib.ToString("0.##", CultureInfo.InvariantCulture)} TB";
    }

    /// <summary>
    /// Windows SCSI/ATA/NVMe bus names for UI.
    /// </summary>
    private static string DescribeBus(STORAGE_BUS_TYPE busType) => busType switch
    {
        STORAGE_BUS_TYPE.BusTypeNvme => "NVMe",
        STORAGE_BUS_TYPE.BusTypeSata => "SATA",
        STORAGE_BUS_TYPE.BusTypeAta => "ATA",
        STORAGE_BUS_TYPE.BusTypeAtapi => "ATAPI",
        STORAGE_BUS_TYPE.BusTypeUsb => "USB",
        STORAGE_BUS_TYPE.BusTypeSas => "SAS",
        STORAGE_BUS_TYPE.BusTypeScsi => "SCSI",
        STORAGE_BUS_TYPE.BusTypeRAID => "RAID",
        STORAGE_BUS_TYPE.BusTypeVirtual => "Virtual",
        STORAGE_BUS_TYPE.BusTypeFileBackedVirtual => "Virtual (file-backed)",
        STORAGE_BUS_TYPE.BusTypeSd => "SD",
        STORAGE_BUS_TYPE.BusTypeMmc => "MMC",
        STORAGE_BUS_TYPE.BusTypeUnknown => "Unknown",
        _ => busType.ToString(),
    };
}
