/*
 * Supplies the About page with the product name, version, logo, fixed descriptive texts and a
 * dismissible error banner. The constructor loads the logo and then the version, once each. If
 * either load throws, the exception is turned into a SectionError through ErrorHandler and stored
 * as LastError, so the page still builds with a null logo or an empty version. Because the two
 * loads run in that order, a version failure replaces an earlier logo error instead of keeping the
 * first one.
 */
using System.Windows.Media.Imaging;
using PrivaVex.Core.Assets;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;

namespace PrivaVex.App.ViewModels;

public sealed class AboutViewModel : ViewModelBase
{
    private readonly string _versionText;
    private SectionError? _lastError;

    public AboutViewModel()
    {
        DismissErrorCommand = new RelayCommand(DismissError);
        Logo = LoadLogo();
        _versionText = LoadVersion();
    }

    public BitmapImage? Logo { get; }
    public string ProductName => AppInfo.ProductName;
    public string VersionText => _versionText;

    public string Description =>
        "A free, all-in-one Windows maintenance suite for laptop technicians: disk health, RAM testing, OS migration, boot repair, thermal monitoring and upgrade analysis.";

    public string ElevationNote =>
        "OBLAVIO Toolkit always runs elevated (requireAdministrator), so Windows shows a UAC prompt on every launch. It is required for disk, SMART and boot operations.";

    public SectionError? LastError
    {
        get => _lastError;
        private set
        {
            // The derived error properties are raised only when the value really changes, because
            // they read _lastError directly and bindings would otherwise keep stale text.
            if (SetProperty(ref _lastError, value))
            {
                OnPropertyChanged(nameof(HasLastError));
                OnPropertyChanged(nameof(LastErrorTitle));
                OnPropertyChanged(nameof(LastErrorMessage));
                OnPropertyChanged(nameof(LastErrorDetail));
                OnPropertyChanged(nameof(HasLastErrorDetail));
            }
        }
    }

    /// <summary>
    /// Both a null error and an error whose HasError is false hide the banner.
    /// </summary>
    public bool HasLastError => _lastError?.HasError == true;
    public string LastErrorTitle => _lastError?.Title ?? string.Empty;
    public string LastErrorMessage => _lastError?.Message ?? string.Empty;
    public string LastErrorDetail => _lastError?.Detail ?? string.Empty;
    public bool HasLastErrorDetail => !string.IsNullOrWhiteSpace(_lastError?.Detail);

    public RelayCommand DismissErrorCommand { get; }

    private BitmapImage? LoadLogo()
    {
        try { return LogoLocator.TryLoad(LogoLocator.FindLogo()); }
        catch (Exception exception)
        {
            LastError = ErrorHandler.Handle("About", exception, "The product logo could not be loaded.");
            return null;
        }
    }

    private string LoadVersion()
    {
        try { return AppInfo.VersionText; }
        catch (Exception exception)
        {
            LastError = ErrorHandler.Handle("About", exception, "The product version could not be read.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Clearing to null makes every derived error property return false or empty.
    /// </summary>
    private void DismissError() => LastError = null;
}
