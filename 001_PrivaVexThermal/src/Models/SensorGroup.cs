namespace PrivaVex.Thermal.Models;

/// <summary>
/// Dashboard sidebar groups for recorded sensor history. Storage remains split by <see cref="SensorCategory"/>.
/// </summary>
public enum SensorGroup
{
    /// <summary>
    /// Matches SensorCategory by name and order. A cast between them stays correct only while that
    /// holds.
    /// </summary>
    Cpu,
    Gpu,
    Disk,
    Other
}
