/*
 * Code-behind for the Settings page view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PrivaVex.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
