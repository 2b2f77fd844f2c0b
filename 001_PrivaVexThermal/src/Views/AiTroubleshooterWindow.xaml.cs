/*
 * Hosts the AI troubleshooter UI, binding it to the view model that the caller supplies.
 */
using PrivaVex.Thermal.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PrivaVex.Thermal.Views;

public partial class AiTroubleshooterWindow : Window
{
    public AiTroubleshooterWindow(AiTroubleshooterViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
