/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace PrivaVex.BootRepair.Views;

public partial class BootRepairView : UserControl
{
    public BootRepairView()
    {
        InitializeComponent();
    }
}
