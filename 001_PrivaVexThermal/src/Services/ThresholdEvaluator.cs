using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Rates temperatures against warning and critical thresholds in degrees Celsius: at or above the
/// critical value is <see cref="SensorStatus.Critical"/>, at or above the warning value is
/// <see cref="SensorStatus.Warning"/>, below both is <see cref="SensorStatus.Ok"/>, and no value is
/// <see cref="SensorStatus.Unknown"/>.
/// </summary>
public static class ThresholdEvaluator
{
    /// <summary>
    /// Returns the thresholds of <paramref name="category"/>; a sensor of category Other is rated
    /// with the CPU thresholds.
    /// </summary>
    public static SensorThresholdOptions For(SensorCategory category, TemperatureAlertOptions alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        return category switch
        {
            SensorCategory.Gpu => alert.Gpu,
            SensorCategory.Disk => alert.Disk,
            _ => alert.Cpu,
        };
    }

    /// <summary>Returns a copy of <paramref name="reading"/> whose status is rated against its category's thresholds.</summary>
    public static SensorReading Evaluate(SensorReading reading, TemperatureAlertOptions alert)
    {
        ArgumentNullException.ThrowIfNull(reading);
        SensorThresholdOptions thresholds = For(reading.Category, alert);
        return reading with { Status = Evaluate(reading.Celsius, thresholds.WarnC, thresholds.CritC) };
    }

    /// <summary>Rates <paramref name="celsius"/> against <paramref name="warnC"/> and <paramref name="critC"/>.</summary>
    public static SensorStatus Evaluate(double? celsius, int warnC, int critC)
    {
        if (celsius is not { } value || double.IsNaN(value))
        {
            return SensorStatus.Unknown;
        }

        if (value >= critC)
        {
            return SensorStatus.Critical;
        }

        return value >= warnC ? SensorStatus.Warning : SensorStatus.Ok;
    }
}
