using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;

namespace PrivaVex.Thermal.ViewModels;

/// <summary>
/// One sensor at or above its warning threshold, as listed in the Monitor page's alerts.
/// </summary>
public sealed class SensorAlertViewModel
{
    /// <summary>Describes <paramref name="reading"/> rated <paramref name="status"/> against <paramref name="settings"/>, in <paramref name="unit"/>.</summary>
    public SensorAlertViewModel(SensorReading reading, ResolvedSensorSettings settings, SensorStatus status, TemperatureUnit unit)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(settings);
        DisplayName = settings.DisplayName;
        Source = reading.Source;
        Status = status;
        var label = TemperatureUnitFormatter.UnitLabel(unit);
        ValueText = TemperatureUnitFormatter.FormatValue(reading.Celsius, unit) + " " + label;
        var limit = status == SensorStatus.Critical ? settings.CritC : settings.WarnC;
        Message = DisplayName + " is at " + ValueText + " (" + (status == SensorStatus.Critical ? "critical" : "warning")
                  + " from " + TemperatureUnitFormatter.FormatValue(limit, unit) + " " + label + ").";
    }

    /// <summary>The sensor's display name.</summary>
    public string DisplayName { get; }

    /// <summary>The sensor's source.</summary>
    public string Source { get; }

    /// <summary>Warning or Critical.</summary>
    public SensorStatus Status { get; }

    /// <summary>The status as text.</summary>
    public string StatusText => Status.ToString();

    /// <summary>True for a critical sensor.</summary>
    public bool IsCritical => Status == SensorStatus.Critical;

    /// <summary>The value with its unit.</summary>
    public string ValueText { get; }

    /// <summary>One line naming the sensor, its value and the threshold it reached.</summary>
    public string Message { get; }
}
