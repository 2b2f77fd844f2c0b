/*
 * WPF user control whose code-behind only loads its XAML-declared content.
 */
using System.Windows.Controls;
using PrivaVex.Migration.ViewModels;

namespace PrivaVex.Migration.Views;

public partial class MigrationView : UserControl
{
    public MigrationView()
    {
        // Builds the XAML-declared element tree; named elements stay null until it runs.
        InitializeComponent();
    }
}
