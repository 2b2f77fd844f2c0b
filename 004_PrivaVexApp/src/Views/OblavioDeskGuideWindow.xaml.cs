/*
 * Small window that copies a fill-in message template to the clipboard and briefly shows a
 * "copied" notice. Each click stops the previous timer and starts a new three-second one, so
 * repeated clicks restart the countdown instead of hiding the notice early.
 */
using System.Windows;

namespace PrivaVex.App.Views;

public partial class OblavioDeskGuideWindow : Window
{
    private System.Windows.Threading.DispatcherTimer? _feedbackTimer;

    public OblavioDeskGuideWindow()
    {
        InitializeComponent();
    }

    private void OnCopyTemplateClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            string template = "Hello OBLAVIO Technician, here are my OBLAVIODesk connection details:\n" +
                              "ID: [Enter ID here]\n" +
                              "Password: [Enter Password here]";
            System.Windows.Clipboard.SetText(template);

            // Show visual feedback
            CopyFeedbackText.Visibility = Visibility.Visible;

            _feedbackTimer?.Stop();
            _feedbackTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // The tick stops its own timer, so the notice is hidden once rather than every three
            // seconds.
            _feedbackTimer.Tick += (_, _) =>
            {
                CopyFeedbackText.Visibility = Visibility.Collapsed;
                _feedbackTimer.Stop();
            };
            _feedbackTimer.Start();
        }
        catch
        {
            // Suppress clipboard exceptions
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
