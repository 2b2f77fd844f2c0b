using System.Windows;
using System.Windows.Controls;
using PrivaVex.DiskHealth.ViewModels;

namespace PrivaVex.DiskHealth.Views
{
    /// <summary>Code-behind for the embedded Disk Health view.</summary>
    public partial class DiskHealthView : UserControl
    {
        public DiskHealthView()
        {
            InitializeComponent();
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops the view model's polling timer when the view leaves the
            // visual tree.
            if (DataContext is DiskHealthViewModel viewModel)
            {
                // Deactivate, not Dispose, so the view model can be activated again when the view
                // is reloaded.
                viewModel.Deactivate();
            }
        }
    }
}
