using System.Windows;
using System.Windows.Controls;
using PrivaVex.Thermal.ViewModels;

namespace PrivaVex.Thermal.Views;

/// <summary>Code-behind for the Monitor page, shown through the main window's DataTemplate for ThermalViewModel.</summary>
public partial class ThermalView : UserControl
{
    /// <summary>Builds the view; polling stops when it leaves the visual tree.</summary>
    public ThermalView()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Deactivate, not Dispose, so the page can be activated again when it is shown again.
        if (DataContext is ThermalViewModel viewModel)
        {
            viewModel.Deactivate();
        }
    }
}
