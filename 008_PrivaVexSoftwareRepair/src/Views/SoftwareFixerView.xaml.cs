/*
 * Code-behind that only loads the XAML-defined layout of the repair screen.
 */
using PrivaVex.SoftwareRepair.ViewModels;
using System.Windows.Controls;

namespace PrivaVex.SoftwareRepair.Views;

public partial class SoftwareFixerView : UserControl
{
    public SoftwareFixerView()
    {
        InitializeComponent();
    }
}
