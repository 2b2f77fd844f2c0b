/*
 * Lets a user view, type, clear or fetch the client token for the AI gateway, and stores it in the
 * application config. The constructor shows the token that is currently stored. Each action then
 * loads the config afresh, writes the token field and saves it. Auto-sync asks for technician
 * authentication when no session exists, then pulls credentials from the troubleshooter service.
 * SavedToken gives the caller the last value written by save or sync.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Services;

namespace PrivaVex.Thermal.Views;

public partial class SetClientTokenDialog : Window
{
    private readonly IAiTroubleshooterService _service;

    public string? SavedToken { get; private set; }

    public SetClientTokenDialog(IAiTroubleshooterService? service = null)
    {
        InitializeComponent();
        // Without an injected service a default AiTroubleshooterService is created, so the dialog
        // works when it is opened with no arguments.
        _service = service ?? new AiTroubleshooterService();

        var config = AppConfig.Load();
        UpdateDisplay(config.Ai.ClientToken);
    }

    private void UpdateDisplay(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            TokenStatusText.Text = "Not Configured";
            TokenStatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            TokenHintText.Text = "No client token is saved. Diagnostic queries to the OBLAVIO AI Gateway will fail without a token.";
            TokenInput.Text = string.Empty;
        }
        else
        {
            TokenStatusText.Text = "Configured";
            TokenStatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            // Tokens longer than 16 characters are masked as the first 12, an ellipsis and the
            // last 4, so a 20-character token shows 12 + 3 + 4 characters. Tokens of 16 characters
            // or fewer are shown in full.
            var masked = token.Length > 16 ? $"{token[..12]}...{token[^4..]}" : token;
            TokenHintText.Text = $"Active token: {masked}";
            TokenInput.Text = token;
        }
    }

    private async void OnAutoSyncClick(object sender, RoutedEventArgs e)
    {
        if (!TechnicianAuthSession.IsAuthenticated)
        {
            var authDialog = new TechnicianPasswordDialog
            {
                Owner = this
            };

            // Anything other than a confirmed password dialog, including closing it, stops the
            // sync and shows an error message.
            if (authDialog.ShowDialog() != true)
            {
                FeedbackTextBlock.Visibility = Visibility.Visible;
                FeedbackTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                FeedbackTextBlock.Text = "Technician authentication required to auto-sync client token.";
                return;
            }
        }

        // Disabling the button blocks a second fetch from starting while one runs. The finally
        // block turns it back on whatever the outcome.
        AutoSyncBtn.IsEnabled = false;
        FeedbackTextBlock.Visibility = Visibility.Visible;
        FeedbackTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
        FeedbackTextBlock.Text = "Contacting OBLAVIO AI Gateway at ai-gateway.example...";

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates after the
            // await need.
            var credentials = await _service.FetchCredentialsAsync().ConfigureAwait(true);
            // A blank token from the server leaves the stored config untouched.
            if (!string.IsNullOrWhiteSpace(credentials.ClientToken))
            {
                var config = AppConfig.Load();
                config.Ai.ClientToken = credentials.ClientToken;
                config.Save();
                SavedToken = credentials.ClientToken;

                UpdateDisplay(credentials.ClientToken);
                FeedbackTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                FeedbackTextBlock.Text = $"Token synchronized and saved from server! Model: {credentials.Model}";
            }
            else
            {
                FeedbackTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                FeedbackTextBlock.Text = "Server did not return a client token. Please verify technician password or paste manually.";
            }
        }
        catch (Exception ex)
        {
            // The message of any exception from the fetch is shown here rather than thrown from
            // this async void handler.
            FeedbackTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            FeedbackTextBlock.Text = $"Sync failed: {ex.Message}";
        }
        finally
        {
            AutoSyncBtn.IsEnabled = true;
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var token = TokenInput.Text.Trim();

        var config = AppConfig.Load();
        // An empty token is saved without a prompt, which clears the stored value. A non-empty
        // token without the expected prefix (checked case-insensitively) needs confirmation, and
        // answering No keeps the dialog open.
        if (!string.IsNullOrWhiteSpace(token) && !token.StartsWith("oblavio_live_", StringComparison.OrdinalIgnoreCase))
        {
            var result = MessageBox.Show(
                "Standard OBLAVIO AI client tokens start with 'oblavio_live_'. Do you still want to save this token?",
                "Confirm Token Format",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        config.Ai.ClientToken = token;
        config.Save();
        SavedToken = token;

        DialogResult = true;
        Close();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        TokenInput.Text = string.Empty;
        // Clearing writes the empty token to disk at once, keeps the dialog open and leaves
        // SavedToken unchanged.
        var config = AppConfig.Load();
        config.Ai.ClientToken = string.Empty;
        config.Save();

        UpdateDisplay(null);
        FeedbackTextBlock.Visibility = Visibility.Visible;
        FeedbackTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush");
        FeedbackTextBlock.Text = "Token cleared from local settings.";
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancelling does not undo changes already saved by auto-sync or clear.
        DialogResult = false;
        Close();
    }
}
