namespace PrivaVex.Thermal.Services;

/// <summary>
/// Reads the CPU package temperature from the ACPI thermal zones (see
/// <see cref="WmiThermalZoneReader.TryReadCpuCelsius"/>).
/// </summary>
public sealed class CpuTemperatureReader
{
    /// <summary>
    /// Returns the CPU-side zone's temperature in °C, or null when no such zone reports;
    /// <paramref name="zoneName"/> is the zone read, or empty.
    /// </summary>
    public double? TryReadCelsius(out string zoneName)
    {
        var celsius = WmiThermalZoneReader.TryReadCpuCelsius(out var name);
        zoneName = name ?? string.Empty;
        return celsius;
    }
}
