/*
 * Turns a bound width into a bool for compact layouts: true only for a finite positive double
 * below Threshold.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PrivaVex.Thermal.Converters;

/// <summary>Returns true when bound width is below <see cref="Threshold"/> (compact layouts).</summary>
public sealed class NarrowWidthConverter : IValueConverter
{
    public double Threshold { get; set; } = 1000;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-double values, NaN, infinities and zero or negative widths give false; with the
        // default 1000, a width of 999 gives true.
        if (value is not double width || double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            return false;

        return width < Threshold;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
