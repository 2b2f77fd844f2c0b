using System.Globalization;

namespace PrivaVex.Thermal.Models;

/// <summary>
/// One row in the persistent sensor log (CPU/GPU temperature, PawnIO, Windows).
/// </summary>
public sealed record SensorLogEntry(
    DateTime Timestamp,
    string Source,
    string Label,
    string ValueText,
    string Unit,
    string Status)
{
    /// <summary>
    /// Gets the formatted timestamp text.
    /// </summary>
    public string TimeText => Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
