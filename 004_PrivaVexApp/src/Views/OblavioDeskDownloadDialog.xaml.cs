/*
 * Modal dialog that downloads and installs an external program while showing progress, then
 * returns the installed executable path to its caller. The start handler swaps the confirmation
 * panel for the progress panel and awaits the service with a cancellation token. On success it
 * sets DialogResult to true and closes; on failure it stays open and shows the error. Closing the
 * window by any route cancels and disposes the token source, which signals cancellation to an
 * unfinished download.
 */
using System.Windows;
using PrivaVex.Core.Services;

namespace PrivaVex.App.Views;

public partial class OblavioDeskDownloadDialog : Window
{
    private CancellationTokenSource? _cts;

    public string? ResultExecutablePath { get; private set; }

    public OblavioDeskDownloadDialog()
    {
        InitializeComponent();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void OnStartDownloadClicked(object sender, RoutedEventArgs e)
    {
        // Setup UI layout states
        ConfirmationPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;

        _cts = new CancellationTokenSource();
        // A Progress created on the UI thread posts its reports back to that thread, so the
        // handler may touch controls directly.
        var progress = new Progress<OblavioDeskProgressReport>(report =>
        {
            DownloadProgressBar.Value = report.Percentage;
            ProgressPercentText.Text = $"{(int)report.Percentage}%";
            StatusMessageText.Text = report.Status;

            // For example, 5,242,880 of 10,485,760 bytes reads "5.0 MB / 10.0 MB". Without a known
            // total only the downloaded amount shows, and zero bytes leaves the previous text in
            // place.
            if (report.TotalBytes.HasValue && report.TotalBytes.Value > 0)
            {
                var downloadedMb = report.BytesDownloaded / (1024.0 * 1024.0);
                var totalMb = report.TotalBytes.Value / (1024.0 * 1024.0);
                ProgressDetailText.Text = $"{downloadedMb:0.0} MB / {totalMb:0.0} MB";
            }
            else if (report.BytesDownloaded > 0)
            {
                var downloadedMb = report.BytesDownloaded / (1024.0 * 1024.0);
                ProgressDetailText.Text = $"{downloadedMb:0.0} MB";
            }
        });

        try
        {
            ResultExecutablePath = await OblavioDeskService.DownloadAndInstallAsync(progress, _cts.Token);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorBox.Visibility = Visibility.Visible;
            ErrorMessageText.Text = $"Unable to complete OBLAVIODesk installation: {ex.Message}";
            StatusMessageText.Text = "Installation failed";
        }
    }

    private void OnErrorDismissClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
