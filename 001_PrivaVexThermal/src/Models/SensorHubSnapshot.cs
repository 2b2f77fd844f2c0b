using PrivaVex.Core.Diagnostics;

namespace PrivaVex.Thermal.Models;

/// <summary>
/// One reading per sensor plus the current alert list.
/// </summary>
/// <param name="readings">All sensor readings for the snapshot.</param>
/// <param name="alerts">Readings currently considered alertable.</param>
/// <param name="timestamp">When the snapshot was taken.</param>
/// <param name="error">Set when a per-section failure occurred.</param>
public sealed class SensorHubSnapshot(
    IReadOnlyList<SensorReading> readings,
    IReadOnlyList<SensorReading> alerts,
    DateTime timestamp,
    SectionError? error = null)
{
    /// <summary>Gets all sensor readings for the snapshot.</summary>
    public IReadOnlyList<SensorReading> Readings { get; } = readings ?? throw new ArgumentNullException(nameof(readings));

    /// <summary>Gets readings currently considered alertable.</summary>
    public IReadOnlyList<SensorReading> Alerts { get; } = alerts ?? throw new ArgumentNullException(nameof(alerts));

    /// <summary>Gets when the snapshot was taken.</summary>
    public DateTime Timestamp { get; } = timestamp;

    /// <summary>Gets the per-section failure, when one occurred.</summary>
    public SectionError? Error { get; } = error;

    /// <summary>Gets a value indicating whether any alert is present.</summary>
    public bool HasAlerts => Alerts.Count > 0;
}
