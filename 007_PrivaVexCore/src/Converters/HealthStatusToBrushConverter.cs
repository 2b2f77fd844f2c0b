using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PrivaVex.Core.Models;

namespace PrivaVex.Core.Converters;

/// <summary>
/// Maps a <see cref="HealthStatus"/> to the shared status brushes: Good to success, Fair and
/// Caution to warn, Critical to danger, and anything else to the unknown brush. The brushes are
/// public so other converters and view models use the same colours.
/// </summary>
public sealed class HealthStatusToBrushConverter : IValueConverter
{
    /// <summary>Green, for a healthy reading.</summary>
    public static readonly Brush SuccessBrush = CreateFrozenBrush(0x3F, 0xBF, 0x6F);

    /// <summary>Amber, for a reading that needs attention.</summary>
    public static readonly Brush WarnBrush = CreateFrozenBrush(0xE5, 0xA9, 0x3F);

    /// <summary>Red, for a failing reading.</summary>
    public static readonly Brush DangerBrush = CreateFrozenBrush(0xE5, 0x53, 0x4B);

    /// <summary>Grey, for no reading.</summary>
    public static readonly Brush UnknownBrush = CreateFrozenBrush(0x8A, 0x8F, 0x98);

    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        HealthStatus.Good => SuccessBrush,
        HealthStatus.Fair or HealthStatus.Caution => WarnBrush,
        HealthStatus.Critical => DangerBrush,
        _ => UnknownBrush,
    };

    /// <summary>One-way converter; edits from the view are ignored.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;

    private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        // Frozen brushes can be shared across threads and bindings.
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
