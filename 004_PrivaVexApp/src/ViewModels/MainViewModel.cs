/*
 * Drives the shell window: it builds the navigation list of tool pages, selects the first page,
 * shows the logo, version and elevation badge, and offers a command that launches or downloads an
 * external program. Each startup step runs inside its own try/catch, so a failing page or lookup
 * only drops that one piece. Failures go through ErrorHandler and then ReportShellError, which
 * keeps the first error until the user dismisses it. The constructor order matters: the collection
 * exists before AddNavItem adds to it, and the first item is selected last so its Activate call
 * runs after all pages are built.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using PrivaVex.BootRepair.ViewModels;
using PrivaVex.Core.Assets;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.Core.Services;
using PrivaVex.DeviceDetails.ViewModels;
using PrivaVex.DiskHealth.ViewModels;
using PrivaVex.MemoryTest.ViewModels;
using PrivaVex.Migration.ViewModels;
using PrivaVex.SoftwareRepair.ViewModels;
using PrivaVex.Thermal.ViewModels;

namespace PrivaVex.App.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private NavItem? _selectedNavItem;
    private SectionError? _shellError;
    private readonly string _versionText;
    /// <summary>
    /// Shared across instances and frozen, so the brushes are read-only and usable from any thread.
    /// </summary>
    private static readonly Brush AdministratorBadge = CreateFrozenBrush(220, 38, 38);
    private static readonly Brush NotElevatedBadge = CreateFrozenBrush(71, 85, 105);

    public MainViewModel()
    {
        DismissShellErrorCommand = new RelayCommand(DismissShellError);
        LaunchOrDownloadOblavioDeskCommand = new RelayCommand(ExecuteLaunchOrDownloadOblavioDesk);
        NavItems = new ObservableCollection<NavItem>();

        // Loaded only so that a configuration failure shows in the banner; the returned settings
        // are discarded here.
        try { AppConfig.Load(); }
        catch (Exception exception)
        {
            ReportShellError(ErrorHandler.Handle("Shell", exception,
                "The application configuration could not be loaded."));
        }

        // Each factory runs immediately, so every page view model is constructed up front. A page
        // whose constructor throws is left out of the list, the remaining pages still appear, and
        // later entries shift up.
        AddNavItem("Monitor", () => new ThermalViewModel(), "DIAGNOSTICS", "IconActivity");
        AddNavItem("Disk Health", () => new DiskHealthViewModel(), "DIAGNOSTICS", "IconHardDrive");
        AddNavItem("Device Details", () => new DeviceDetailsViewModel(), "DIAGNOSTICS", "IconCpu");
        AddNavItem("RAM Test", () => new MemoryTestViewModel(), "HARDWARE REPAIR", "IconRam");
        AddNavItem("Boot Repair", () => new BootRepairViewModel(), "HARDWARE REPAIR", "IconWrench");
        AddNavItem("Migration", () => new MigrationViewModel(), "HARDWARE REPAIR", "IconCloud");
        AddNavItem("Software Fixer", () => new SoftwareFixerViewModel(), "SOFTWARE REPAIR", "IconWrench");
        AddNavItem("OBLAVIO AI", () => new AiTroubleshooterViewModel(), "SUPPORT & AI", "IconTerminal");
        AddNavItem("Settings", () => new SettingsViewModel(), "SYSTEM", "IconWrench");
        AddNavItem("About", () => new AboutViewModel(), "SYSTEM", "IconShield");

        Logo = LoadLogo();
        _versionText = LoadVersion();
        IsElevated = CheckElevated();

        // Guards the case where every page failed to construct and the list is empty.
        if (NavItems.Count > 0)
        {
            SelectedNavItem = NavItems[0];
        }
    }

    public ObservableCollection<NavItem> NavItems { get; }

    public NavItem? SelectedNavItem
    {
        get => _selectedNavItem;
        set
        {
            // Activate runs only when the selection actually changes and the page implements
            // IActivatable. Reselecting the same item does nothing, and setting null clears the
            // selection without any call.
            if (SetProperty(ref _selectedNavItem, value) &&
                value?.ViewModel is IActivatable activatable)
            {
                activatable.Activate();
            }
        }
    }

    public BitmapImage? Logo { get; }
    public string VersionText => _versionText;
    public bool IsElevated { get; }
    public string AdminBadgeText => IsElevated ? "Administrator" : "Not elevated";
    public Brush AdminBadgeBackground => IsElevated ? AdministratorBadge : NotElevatedBadge;

    public SectionError? ShellError
    {
        get => _shellError;
        private set
        {
            if (SetProperty(ref _shellError, value))
            {
                OnPropertyChanged(nameof(HasShellError));
                OnPropertyChanged(nameof(ShellErrorTitle));
                OnPropertyChanged(nameof(ShellErrorMessage));
                OnPropertyChanged(nameof(ShellErrorDetail));
                OnPropertyChanged(nameof(HasShellErrorDetail));
                OnPropertyChanged(nameof(ShellErrorTimeText));
            }
        }
    }

    public bool HasShellError => _shellError?.HasError == true;
    public string ShellErrorTitle => _shellError?.Title ?? string.Empty;
    public string ShellErrorMessage => _shellError?.Message ?? string.Empty;
    public string ShellErrorDetail => _shellError?.Detail ?? string.Empty;
    public bool HasShellErrorDetail => !string.IsNullOrWhiteSpace(_shellError?.Detail);
    /// <summary>
    /// The time is formatted as 24-hour with the invariant culture, so an error at 14:05:09 reads
    /// "Reported 14:05:09".
    /// </summary>
    public string ShellErrorTimeText => _shellError is null
        ? string.Empty
        : "Reported " + _shellError.Timestamp.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    public RelayCommand DismissShellErrorCommand { get; }
    public RelayCommand LaunchOrDownloadOblavioDeskCommand { get; }

    private void ExecuteLaunchOrDownloadOblavioDesk()
    {
        try
        {
            // IsInstalled returns the path through its out parameter; the null-forgiving operator
            // relies on that path being set whenever the result is true.
            if (OblavioDeskService.IsInstalled(out var executablePath))
            {
                OblavioDeskService.Launch(executablePath!);
                ShowGuideWindow();
            }
            else
            {
                // The main window owns the dialog, so the modal dialog stays above it. Owner is
                // null when there is no current application or main window.
                var downloadDialog = new Views.OblavioDeskDownloadDialog
                {
                    Owner = Application.Current?.MainWindow
                };

                // Launch happens only when the dialog closed with DialogResult true and handed
                // back a non-blank path. Cancel and error dismissal both set false, so the launch
                // is skipped.
                if (downloadDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(downloadDialog.ResultExecutablePath))
                {
                    OblavioDeskService.Launch(downloadDialog.ResultExecutablePath);
                    ShowGuideWindow();
                }
            }
        }
        catch (Exception exception)
        {
            ReportShellError(ErrorHandler.Handle("Shell", exception,
                "Unable to launch or initialize OBLAVIODesk."));
        }
    }

    /// <summary>
    /// Failures while opening the guide are swallowed, so a launch that succeeded is not reported
    /// as an error.
    /// </summary>
    private static void ShowGuideWindow()
    {
        try
        {
            var guideWindow = new Views.OblavioDeskGuideWindow();
            guideWindow.Show();
        }
        catch
        {
        }
    }

    /// <summary>
    /// These defaults match NavItem's own constructor defaults.
    /// </summary>
    private void AddNavItem(string title, Func<object> factory,
        string category = "DIAGNOSTICS", string iconKey = "IconActivity")
    {
        try { NavItems.Add(new NavItem(title, factory(), category, iconKey)); }
        catch (Exception exception)
        {
            ReportShellError(ErrorHandler.Handle("Shell", exception,
                $"The {title} page could not be loaded."));
        }
    }

    private BitmapImage? LoadLogo()
    {
        try { return LogoLocator.TryLoad(LogoLocator.FindLogo()); }
        catch (Exception exception)
        {
            ReportShellError(ErrorHandler.Handle("Shell", exception,
                "The application logo could not be loaded."));
            return null;
        }
    }

    private string LoadVersion()
    {
        try { return AppInfo.VersionText; }
        catch (Exception exception)
        {
            ReportShellError(ErrorHandler.Handle("Shell", exception,
                "The application version could not be read."));
            return string.Empty;
        }
    }

    private bool CheckElevated()
    {
        try
        {
            // The identity is disposed after the role check. Under UAC only an elevated token
            // reports the Administrator role, so an unelevated run under an admin account shows
            // "Not elevated".
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception exception)
        {
            ReportShellError(ErrorHandler.Handle("Shell", exception,
                "The elevation status could not be determined."));
            return false;
        }
    }

    private void ReportShellError(SectionError error)
    {
        // The first error wins: later failures are still passed through ErrorHandler but are not
        // displayed. For example, a failing page plus a failing logo shows only the page message.
        if (_shellError is null) ShellError = error;
    }

    /// <summary>
    /// After the banner is dismissed, the next reported error can show again.
    /// </summary>
    private void DismissShellError() => ShellError = null;

    private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
