using System.Globalization;
using PrivaVex.Core.Configuration;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Formats temperatures, stored in Celsius, in the display unit.
/// </summary>
public static class TemperatureUnitFormatter
{
    /// <summary>The unit label: "°C" or "°F".</summary>
    public static string UnitLabel(TemperatureUnit unit) => unit == TemperatureUnit.Fahrenheit ? "°F" : "°C";

    /// <summary>
    /// Formats <paramref name="celsius"/> in <paramref name="unit"/> with at most one decimal
    /// (invariant culture), or "unavailable" when there is no value.
    /// </summary>
    public static string FormatValue(double? celsius, TemperatureUnit unit)
    {
        if (celsius is not { } value)
        {
            return "unavailable";
        }

        double converted = unit == TemperatureUnit.Fahrenheit ? value * 9.0 / 5.0 + 32.0 : value;
        return converted.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>The unit label for a value, or a dash when there is no value.</summary>
    public static string FormatUnit(double? celsius, TemperatureUnit unit) => celsius is null ? "—" : UnitLabel(unit);
}
