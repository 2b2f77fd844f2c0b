using System.Windows;
using PrivaVex.Thermal.Services;

namespace PrivaVex.Thermal.Views;

/// <summary>
/// Asks for the technician password and has the OBLAVIO AI gateway accept it before the session
/// is unlocked; a password the gateway refuses, or a gateway that cannot be reached, leaves the
/// session locked.
/// </summary>
public partial class TechnicianPasswordDialog : Window
{
    private readonly IAiTroubleshooterService _service;

    /// <summary>Without a service argument, the dialog creates its own AiTroubleshooterService.</summary>
    public TechnicianPasswordDialog(IAiTroubleshooterService? service = null)
    {
        InitializeComponent();
        _service = service ?? new AiTroubleshooterService();
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private async void OnUnlockClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PasswordInput.Password))
        {
            ShowError("Enter the technician password.");
            return;
        }

        UnlockButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        TechnicianAuthSession.Authenticate(TechnicianAuthSession.HashPassword(PasswordInput.Password));
        try
        {
            // The credentials call carries the hash; the gateway refuses a wrong password.
            await _service.FetchCredentialsAsync();
            DialogResult = true;
            Close();
        }
        catch (UnauthorizedAccessException)
        {
            TechnicianAuthSession.Clear();
            ShowError("The gateway rejected this technician password.");
        }
        catch (Exception ex)
        {
            TechnicianAuthSession.Clear();
            ShowError("The password could not be checked: " + ex.Message);
        }
        finally
        {
            UnlockButton.IsEnabled = true;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        PasswordInput.Focus();
    }
}
