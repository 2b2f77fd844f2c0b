/*
 * Code-behind for the About page view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace PrivaVex.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
