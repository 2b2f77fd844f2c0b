using System.Globalization;

namespace PrivaVex.Thermal.Models;

/// <summary>
/// One row of live sensor data. Null Celsius/FanRpm indicates an unreadable
/// sensor on this hardware.
/// </summary>
public sealed record SensorReading
{
    /// <summary>
    /// Gets the hardware/driver source.
    /// </summary>
    public required string Source { get; init; }

    /// <summary>
    /// Gets the sensor role (e.g. CPU Temperature).
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Gets the sensor category.
    /// </summary>
    public SensorCategory Category { get; init; } = SensorCategory.Other;

    /// <summary>
    /// Gets the temperature in Celsius, null when unreadable.
    /// </summary>
    public double? Celsius { get; init; }

    /// <summary>
    /// Gets the first fan RPM, null when unreadable.
    /// </summary>
    public int? FanRpm { get; init; }

    /// <summary>
    /// Gets the fan-control percentage, null when unavailable.
    /// </summary>
    public int? FanPercent { get; init; }

    /// <summary>
    /// Gets the utilization percentage, null when unavailable.
    /// </summary>
    public double? UtilizationPercent { get; init; }

    /// <summary>
    /// Gets when the reading was taken.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets the human-readable reason when unavailable.
    /// </summary>
    public string? UnavailableReason { get; init; }

    /// <summary>
    /// Gets the current sensor status.
    /// </summary>
    public SensorStatus Status { get; init; } = SensorStatus.Unknown;

    /// <summary>
    /// Gets a value indicating whether a temperature reading is available.
    /// </summary>
    public bool IsAvailable => Celsius is not null;

    /// <summary>
    /// Gets the temperature value as text, or "unavailable".
    /// </summary>
    public string ValueText => Celsius is double c
        ? c.ToString("0.#", CultureInfo.InvariantCulture)
        : "unavailable";

    /// <summary>
    /// Gets the unit text for display.
    /// </summary>
    public string UnitText => Celsius is null ? "—" : "°C";

    /// <summary>
    /// Gets the first fan RPM or percent as text, or a dash.
    /// </summary>
    public string FanText => FanRpm is int rpm
        ? rpm.ToString(CultureInfo.InvariantCulture) + " rpm"
        : FanPercent is int pct
            ? pct.ToString(CultureInfo.InvariantCulture) + " %"
            : "—";

    /// <summary>
    /// Gets the status as display text.
    /// </summary>
    public string StatusText => Status.ToString();

    /// <summary>
    /// Gets the reason text, or an empty string.
    /// </summary>
    public string ReasonText => UnavailableReason ?? string.Empty;
}
