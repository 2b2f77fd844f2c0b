using System;
using System.Globalization;

namespace PrivaVex.DeviceDetails.Models;

// Shared display formatting for the panels, so every panel rounds the same
// way and spells "unavailable" the same way. Bytes use binary units with
// up to two decimals at TB and up to one decimal at GB and MB; percentages
// take one decimal.
internal static class DisplayText
{
    // The one "value not available" marker shared by every panel.
    public const string Unavailable = "unavailable";

    // The trimmed value, or the unavailable marker when it is null or
    // whitespace.
    public static string Or(string? value) =>
        !string.IsNullOrWhiteSpace(value) ? value.Trim() : Unavailable;

    // Formats a byte count for display: TB at 1024 GB and above, GB for
    // values >= 1 GB, MB below; "unavailable" when the count is null or not
    // positive (callers that treat zero as a real answer use BytesAllowZero).
    public static string Bytes(long? bytes)
    {
        // Zero and negative counts read as "unavailable", so a disk or total that reports 0 is not
        // shown as "0 MB".
        if (!bytes.HasValue || bytes.Value <= 0) return Unavailable;
        const double kib = 1024d;
        // 1024³ = 1,073,741,824 bytes per GB.
        const double gib = kib * 1024 * 1024;
        double g = bytes.Value / gib;
        // 1,649,267,441,664 bytes is 1536 GB, shown as "1.5 TB"; exactly 2,199,023,255,552 bytes
        // prints "2 TB" with no trailing decimals.
        if (g >= 1024) return (g / 1024).ToString("0.##", CultureInfo.InvariantCulture) + " TB";
        if (g >= 1) return g.ToString("0.#", CultureInfo.InvariantCulture) + " GB";
        // Below 1 GB: 536,870,912 bytes prints "512 MB", and a single byte prints "0 MB".
        return (bytes.Value / kib / kib).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
    }

    // Formats a byte count that may legitimately read as zero: zero or
    // negative is shown as "0 GB", null as the "unavailable" marker.
    public static string BytesAllowZero(long? bytes) =>
        !bytes.HasValue ? Unavailable : bytes.Value <= 0 ? "0 GB" : Bytes(bytes);

    // Formats a percentage for display: one decimal; "unavailable" when the
    // value is null. Not clamped.
    public static string Percent(double? percent) =>
        percent is { } p ? p.ToString("0.#", CultureInfo.InvariantCulture) + "%" : Unavailable;
}
