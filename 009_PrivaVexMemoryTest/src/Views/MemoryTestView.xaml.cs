using System.Windows;
using System.Windows.Controls;
using PrivaVex.MemoryTest.ViewModels;

namespace PrivaVex.MemoryTest.Views;

/// <summary>Code-behind for the embedded RAM Test view.</summary>
public partial class MemoryTestView : UserControl
{
    /// <summary>Shown through the main window's DataTemplate for MemoryTestViewModel.</summary>
    public MemoryTestView()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Deactivate, not Dispose: a running test stops, the view model and its results stay.
        if (DataContext is MemoryTestViewModel viewModel)
        {
            viewModel.Deactivate();
        }
    }
}
