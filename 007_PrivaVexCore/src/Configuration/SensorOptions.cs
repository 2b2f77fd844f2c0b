namespace PrivaVex.Core.Configuration;

/// <summary>
/// Sensor sources and per-sensor overrides.
/// </summary>
public sealed class SensorOptions
{
    /// <summary>Whether LibreHardwareMonitor joins the SMART and native sensor providers.</summary>
    public bool UseLibreHardwareMonitor { get; set; }

    /// <summary>Overrides for single sensors; only sensors that differ from the defaults.</summary>
    public List<PerSensorOptions> PerSensor { get; set; } = new();
}
