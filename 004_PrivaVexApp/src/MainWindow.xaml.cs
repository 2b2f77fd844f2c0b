/*
 * Creates the main window and binds it to a fresh shell view model.
 */
using System.Windows;
using PrivaVex.App.ViewModels;

namespace PrivaVex.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
