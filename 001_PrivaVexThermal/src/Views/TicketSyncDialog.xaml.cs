using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Services;

namespace PrivaVex.Thermal.Views;

public partial class TicketSyncDialog : Window
{
    /// <summary>
    /// These values are set once in the constructor. Later changes to the configuration or the auth
    /// session do not reach a dialog that is already open.
    /// </summary>
    private readonly TicketSyncService _syncService;
    private readonly string _gatewayUrl;
    private readonly string _passwordHash;
    private readonly string _clientToken;
    /// <summary>
    /// The optional score is passed unchanged to every sync call and stays null when the caller
    /// gives none.
    /// </summary>
    private readonly int? _healthScore;

    public TicketSyncDialog(string customerSummary, string internalNotes, int? healthScore = null)
    {
        InitializeComponent();
        _syncService = new TicketSyncService();
        _healthScore = healthScore;

        AppConfig appCfg = AppConfig.Load();
        // If the configured gateway URL is null, empty or whitespace, a fixed default address is
        // used instead.
        _gatewayUrl = !string.IsNullOrWhiteSpace(appCfg.Ai.GatewayUrl)
            ? appCfg.Ai.GatewayUrl
            : "https://service-gateway.example/api/ai/chat";

        _clientToken = appCfg.Ai.ClientToken;
        _passwordHash = TechnicianAuthSession.AuthenticatedHash;

        CustomerSummaryTextBox.Text = customerSummary ?? string.Empty;
        InternalNotesTextBox.Text = internalNotes ?? string.Empty;

        // Each edit in either text box re-checks the sync button, so clearing both boxes disables
        // syncing.
        CustomerSummaryTextBox.TextChanged += (_, _) => UpdateSyncButtonState();
        InternalNotesTextBox.TextChanged += (_, _) => UpdateSyncButtonState();

        // Tickets are fetched only once the window has loaded, so the status message and disabled
        // controls can be seen while the fetch runs.
        Loaded += async (_, _) => await LoadTicketsAsync();
    }

    /// <summary>
    /// A selected list item with a non-blank number takes priority. Otherwise the combo box's typed
    /// text is trimmed and used, so manual entry still works when the list is empty or the fetch
    /// failed. Both paths go through the same sanitizer.
    /// </summary>
    private string GetCurrentTicketNumber()
    {
        if (TicketsComboBox.SelectedItem is RemoteTicketItem remote && !string.IsNullOrWhiteSpace(remote.TicketNumber))
        {
            return TicketSyncService.SanitizeTicketNumber(remote.TicketNumber);
        }

        string text = TicketsComboBox.Text?.Trim() ?? string.Empty;
        return TicketSyncService.SanitizeTicketNumber(text);
    }

    /// <summary>
    /// Several events call this: text edits, selection changes, key releases, focus loss and the
    /// end of each load. Sync is enabled only when there is a non-blank ticket number and at least
    /// one non-blank text box. The detail line is then rewritten to match.
    /// </summary>
    private void UpdateSyncButtonState()
    {
        string ticketNumber = GetCurrentTicketNumber();
        bool hasTicket = !string.IsNullOrWhiteSpace(ticketNumber);
        bool hasContent = !string.IsNullOrWhiteSpace(CustomerSummaryTextBox.Text) ||
                          !string.IsNullOrWhiteSpace(InternalNotesTextBox.Text);

        SyncButton.IsEnabled = hasTicket && hasContent;

        // A selected list item decides the detail text ahead of any typed text.
        if (TicketsComboBox.SelectedItem is RemoteTicketItem selectedItem)
        {
            SelectedTicketDetailTextBlock.Text = $"Selected: #{selectedItem.TicketNumber} ({selectedItem.CustomerName}) | Issue: {selectedItem.Issue}";
        }
        else if (hasTicket)
        {
            SelectedTicketDetailTextBlock.Text = $"Target Ticket: #{ticketNumber} (Manual entry)";
        }
        else
        {
            SelectedTicketDetailTextBlock.Text = "No ticket selected. Type or select a ticket number.";
        }
    }

    /// <summary>
    /// The list and refresh button are disabled during the fetch. The finally block re-enables them
    /// and recomputes the sync button whether the fetch returned tickets, returned none, or threw.
    /// </summary>
    private async Task LoadTicketsAsync()
    {
        TicketsComboBox.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        ShowStatus("Fetching active tickets from service-gateway.example...", "#38BDF8");

        try
        {
            IReadOnlyList<RemoteTicketItem> items = await _syncService.GetActiveTicketsAsync(_gatewayUrl, _passwordHash, _clientToken);

            TicketsComboBox.ItemsSource = items;
            if (items.Count > 0)
            {
                // Selecting the first ticket makes it the default sync target, and the status line
                // is hidden.
                TicketsComboBox.SelectedIndex = 0;
                HideStatus();
            }
            else
            {
                ShowStatus("No active tickets found in progress (RECEIVED, DIAGNOSING, IN_PROGRESS). You can type a ticket number manually above.", "#F59E0B");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are shown as a warning and not rethrown, which leaves manual ticket entry
            // available.
            ShowStatus($"Could not fetch active tickets list: {ex.Message} — You can still type the ticket number manually above.", "#F59E0B");
        }
        finally
        {
            TicketsComboBox.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            UpdateSyncButtonState();
        }
    }

    private void TicketsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSyncButtonState();
    }

    private void TicketsComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        UpdateSyncButtonState();
    }

    private void TicketsComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        UpdateSyncButtonState();
    }

    private async void RefreshTicketsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadTicketsAsync();
    }

    /// <summary>
    /// The ticket and content checks are repeated here because the button state may lag behind
    /// edits. Both texts are trimmed before sending.
    /// </summary>
    private async void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        string ticketNumber = GetCurrentTicketNumber();
        if (string.IsNullOrWhiteSpace(ticketNumber))
        {
            ShowStatus("Please enter or select a ticket number before syncing.", "#EF4444");
            return;
        }

        string summaryText = CustomerSummaryTextBox.Text.Trim();
        string notesText = InternalNotesTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(summaryText) && string.IsNullOrWhiteSpace(notesText))
        {
            ShowStatus("Cannot sync empty reports. Please provide summary or notes.", "#EF4444");
            return;
        }

        // The button stays disabled during the call to prevent a second sync from starting. On
        // failure, UpdateSyncButtonState re-enables it; on success the dialog closes.
        SyncButton.IsEnabled = false;
        ShowStatus($"Syncing diagnostic report to Ticket #{ticketNumber}...", "#38BDF8");

        try
        {
            TicketSyncResult result = await _syncService.SyncDiagnosticAsync(
                _gatewayUrl,
                _passwordHash,
                _clientToken,
                ticketNumber,
                summaryText,
                notesText,
                _healthScore);

            if (result.Success)
            {
                ShowStatus($"✓ {result.Message}", "#22C55E");
                MessageBox.Show(
                    $"Diagnostic report successfully synchronized to Ticket #{ticketNumber}!\n\nCustomer track page and workshop internal notes have been updated.",
                    "Diagnostic Synchronized",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                
                // Setting this to true reports success to the code that opened the dialog.
                DialogResult = true;
                Close();
            }
            else
            {
                // A failed result with a null error message shows a generic fallback text.
                ShowStatus($"Sync failed: {result.Error ?? "Unknown error"}", "#EF4444");
                UpdateSyncButtonState();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the sync call are shown in the status line, and the button state is
            // restored so the user can retry.
            ShowStatus($"Error during sync: {ex.Message}", "#EF4444");
            UpdateSyncButtonState();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A result of false tells the caller that nothing was synced.
        DialogResult = false;
        Close();
    }

    private void ShowStatus(string message, string hexColor)
    {
        StatusMessageTextBlock.Text = message;
        // hexColor must be a string that ColorConverter can parse, or the conversion throws.
        StatusMessageTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hexColor));
        StatusMessageTextBlock.Visibility = Visibility.Visible;
    }

    private void HideStatus()
    {
        // Collapsed is used rather than Hidden so the empty status line takes up no layout space.
        StatusMessageTextBlock.Visibility = Visibility.Collapsed;
    }
}
