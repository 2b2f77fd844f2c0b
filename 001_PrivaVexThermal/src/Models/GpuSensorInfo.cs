namespace PrivaVex.Thermal.Models;

/// <summary>
/// Describes the host GPU and whether LibreHardwareMonitor can read it.
/// </summary>
public sealed class GpuSensorInfo
{
    /// <summary>
    /// Gets the GPU vendor, or "GPU" when unknown.
    /// </summary>
    public string Vendor { get; init; } = "GPU";

    /// <summary>
    /// Gets the GPU model name, or "GPU" when unknown.
    /// </summary>
    public string Name { get; init; } = "GPU";

    /// <summary>
    /// Gets the GPU temperature in degrees Celsius, or null when the sensor is
    /// unavailable.
    /// </summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>
    /// Gets a value indicating whether a temperature reading is available.
    /// </summary>
    public bool HasTemperature => TemperatureCelsius.HasValue;

    /// <summary>
    /// Gets the GPU fan-control percentage, or null when unavailable.
    /// </summary>
    public int? FanPercent { get; init; }

    /// <summary>
    /// Gets the GPU utilization percentage, or null when unavailable.
    /// </summary>
    public double? UtilizationPercent { get; init; }

    /// <summary>
    /// Gets a short explanation of why the GPU temperature cannot be read,
    /// or null when a reading is available.
    /// </summary>
    public string? UnavailableReason { get; init; }
}
