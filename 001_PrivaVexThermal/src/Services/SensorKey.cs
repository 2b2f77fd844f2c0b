using System;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Builds a stable map key for a single device reading: the same (source, label) pair always yields the same string, so per-sensor maps persist across
/// refreshes and the key can refer to the same reading later.
/// </summary>
/// <remarks>
/// Keyed on <b>source</b> and <b>label</b>: two sources can expose the same label (for example two disks each reporting "Composite"), so the source
/// disambiguates them.
/// </remarks>
public static class SensorKey
{
    /// <summary>Separates the parts of the composite key.</summary>
    public const char Separator = '|';

    /// <summary>
    /// Returns the stable key for <paramref name="reading"/>: <c>{Source}|{Label}</c>. Two readings with the same source and label map to the same key even
    /// when their <see cref="SensorReading.Celsius"/> and <see cref="SensorReading.Timestamp"/> differ.
    /// </summary>
    public static string For(SensorReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        // Null and empty collapse to the same part: (null, "X") and ("", "X") both give "|X". A
        // '|' inside source or label is not escaped, so ("A|B", "C") and ("A", "B|C") both give
        // "A|B|C".
        return For(reading.Source, reading.Label);
    }

    /// <summary>
    /// Returns the stable key for the (source, label) pair. Any null component is treated as an empty string.
    /// </summary>
    public static string For(string? source, string? label)
        => (source ?? string.Empty) + Separator + (label ?? string.Empty);
}
