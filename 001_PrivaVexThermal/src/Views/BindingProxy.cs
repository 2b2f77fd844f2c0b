/*
 * Carries an arbitrary Data value as a Freezable resource, so XAML bindings on elements that
 * cannot reach the DataContext can read it through the proxy.
 */
using System.Windows;

namespace PrivaVex.Thermal.Views;

public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Freezable CreateInstanceCore()
    {
        return new BindingProxy();
    }
}
