/*
 * Hosts the shutdown investigation UI, binding it to the view model that the caller supplies.
 */
using PrivaVex.Thermal.ViewModels;
using System.Windows;

namespace PrivaVex.Thermal.Views;

public partial class ShutdownInvestigationWindow : Window
{
    public ShutdownInvestigationWindow(ShutdownInvestigationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
