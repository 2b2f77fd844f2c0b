using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PrivaVex.Core.Converters;

namespace PrivaVex.DeviceDetails.Converters;

/// <summary>
/// Maps a utilization percentage to one of the Core health brushes:
/// success below the warn threshold, warn from the warn threshold up to and
/// including the danger threshold, and danger above it. Values that are not
/// numbers map to the unknown brush.
/// </summary>
public sealed class UtilizationToBrushConverter : IValueConverter
{
    // Utilization at or above this, up to DangerPercent, reads as warn.
    public double WarnPercent { get; set; } = 60.0;

    // Utilization above this reads as danger.
    public double DangerPercent { get; set; } = 85.0;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // NaN passes TryGetPercent as a double but fails every comparison below, so without this
        // check it would fall through to the danger brush.
        if (!TryGetPercent(value, out var percent) || double.IsNaN(percent))
            return HealthStatusToBrushConverter.UnknownBrush;

        // With the defaults: 59.9 is success, 60 and 85 are warn, and 85.1 or positive infinity is
        // danger. Negative values are success.
        return percent < WarnPercent
            ? HealthStatusToBrushConverter.SuccessBrush
            : percent <= DangerPercent
                ? HealthStatusToBrushConverter.WarnBrush
                : HealthStatusToBrushConverter.DangerBrush;
    }

    /// <summary>
    /// One-way converter; edits from the view are ignored.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;

    private static bool TryGetPercent(object? value, out double percent)
    {
        switch (value)
        {
            case double d: percent = d; return true;
            case float f: percent = f; return true;
            case int i: percent = i; return true;
            case long l: percent = l; return true;
            case decimal m: percent = (double)m; return true;
            // Parsed with the invariant culture, so "87.5" works under any UI culture, while
            // "87,5", "87.5%" or thousands separators fail and map to the unknown brush.
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                percent = parsed; return true;
            // Null, bool and other boxed types such as byte or short match no case and map to the
            // unknown brush.
            default: percent = 0; return false;
        }
    }
}
