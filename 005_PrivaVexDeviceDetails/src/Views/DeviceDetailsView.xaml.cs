using System.Windows;
using System.Windows.Controls;
using PrivaVex.DeviceDetails.ViewModels;

namespace PrivaVex.DeviceDetails.Views
{
    /// <summary>
    /// Interaction logic for DeviceDetailsView.xaml
    /// </summary>
    public partial class DeviceDetailsView : UserControl
    {
        public DeviceDetailsView()
        {
            InitializeComponent();

            // Deactivate the view model when this view is removed from
            // the visual tree (tab switch, navigation).
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is DeviceDetailsViewModel vm)
                vm.Deactivate();
        }
    }
}
