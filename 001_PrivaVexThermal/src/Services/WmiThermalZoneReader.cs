using System.Globalization;
using System.Management;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Reads ACPI thermal zone temperatures via WMI (root\cimv2 →
/// Win32_PerfFormattedData_Counters_ThermalZoneInformation).
/// </summary>
public static class WmiThermalZoneReader
{
    private const string WmiNamespace = @"root\cimv2";
    private const string Query =
        "SELECT Name, Temperature, HighPrecisionTemperature " +
        "FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation";

    /// <summary>
    /// Tokens match as case-insensitive substrings, so a zone whose name matches both lists is
    /// returned by both readers, and "TZ0" also matches TZ01 or TZ05.
    /// </summary>
    private static readonly string[] GpuZoneTokens = ["GFX", "GPU", "VGA", "VIDEO", "DISPLAY"];

    private static readonly string[] CpuZoneTokens = ["CPU", "PROCESSOR", "PACKAGE", "TZ0"];

    /// <summary>
    /// Returns the first lifelike GPU-side zone (name containing GFX, GPU,
    /// VGA, VIDEO or DISPLAY), or null when none reports.
    /// </summary>
    public static double? TryReadGpuCelsius(out string? zoneName)
    {
        zoneName = null;
        // "First" means the dictionary's enumeration order, not any ranking of zones.
        foreach (var (name, celsius) in ReadAllZones())
        {
            if (MatchesAny(name, GpuZoneTokens))
            {
                zoneName = name;
                return celsius;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first lifelike CPU-side zone (name containing CPU,
    /// PROCESSOR, PACKAGE or TZ0), or null when none reports.
    /// </summary>
    public static double? TryReadCpuCelsius(out string? zoneName)
    {
        zoneName = null;
        foreach (var (name, celsius) in ReadAllZones())
        {
            if (MatchesAny(name, CpuZoneTokens))
            {
                zoneName = name;
                return celsius;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads all lifelike zones as (name → °C). HighPrecisionTemperature is
    /// preferred (tenths of Kelvin); Temperature is whole Kelvin. Readings
    /// outside plausible ranges are skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ReadAllZones()
    {
        // Keys compare case-insensitively and are trimmed on insert, so names differing only in
        // case or padding share one entry and the last reading wins.
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(WmiNamespace, Query);
            using var collection = searcher.Get();
            foreach (var item in collection)
            {
                using var zone = (ManagementObject)item;
                if (zone["Name"] is not string name || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                double? kelvin = null;
                if (zone["HighPrecisionTemperature"] is { } high)
                {
                    var raw = Convert.ToDouble(high, CultureInfo.InvariantCulture);
                    // Values at or below 2000 (200 K) count as unset, and the whole-Kelvin field
                    // is tried instead. Example: 3231 → 323.1 K.
                    if (raw > 2000.0)
                    {
                        kelvin = raw / 10.0; // tenths of Kelvin → Kelvin
                    }
                }

                if (kelvin is null && zone["Temperature"] is { } whole)
                {
                    var raw = Convert.ToDouble(whole, CultureInfo.InvariantCulture);
                    if (raw > 200.0)
                    {
                        kelvin = raw;
                    }
                }

                // Either field can reach here; the exclusive 200–450 K bound applies before
                // conversion.
                if (kelvin is null || kelvin.Value <= 200.0 || kelvin.Value >= 450.0)
                {
                    continue;
                }

                // 323.1 K − 273.15 = 49.95 °C, then rounded to one decimal.
                var celsius = Math.Round(kelvin.Value - 273.15, 1);
                // This is tighter than the Kelvin check, since 200–450 K spans about −73 to 177
                // °C.
                if (celsius < -40.0 || celsius > 150.0)
                {
                    continue;
                }

                result[name.Trim()] = celsius;
            }
        }
        catch (Exception)
        {
            // WMI unavailable — return what was read.
        }

        return result;
    }

    /// <summary>
    /// Determines whether text contains any token (case-insensitive).
    /// </summary>
    private static bool MatchesAny(string text, string[] tokens)
    {
        foreach (var token in tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
