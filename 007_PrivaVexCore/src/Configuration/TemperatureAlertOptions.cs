namespace PrivaVex.Core.Configuration;

/// <summary>
/// Temperature alert thresholds per device category, in degrees Celsius.
/// </summary>
public sealed class TemperatureAlertOptions
{
    /// <summary>Processor thresholds.</summary>
    public SensorThresholdOptions Cpu { get; set; } = new() { WarnC = 80, CritC = 95 };

    /// <summary>Graphics thresholds.</summary>
    public SensorThresholdOptions Gpu { get; set; } = new() { WarnC = 80, CritC = 95 };

    /// <summary>Disk thresholds.</summary>
    public SensorThresholdOptions Disk { get; set; } = new() { WarnC = 55, CritC = 65 };
}
