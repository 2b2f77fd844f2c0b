namespace PrivaVex.Thermal.Services;

/// <summary>
/// One sensor's effective settings: its per-sensor override joined with its category's thresholds.
/// </summary>
/// <param name="Key">The stable sensor key (<c>Source|Label</c>).</param>
/// <param name="Enabled">Whether the sensor is evaluated.</param>
/// <param name="Visible">Whether the sensor's row is shown.</param>
/// <param name="DisplayName">The name shown for the sensor.</param>
/// <param name="WarnC">Warning temperature in degrees Celsius.</param>
/// <param name="CritC">Critical temperature in degrees Celsius.</param>
public sealed record ResolvedSensorSettings(
    string Key,
    bool Enabled,
    bool Visible,
    string DisplayName,
    int WarnC,
    int CritC);
