using PrivaVex.Core.Mvvm;

namespace PrivaVex.SoftwareRepair.Models;

/// <summary>
/// A runtime package that other programs need, with its installed state from the last audit.
/// </summary>
public sealed class RuntimePackageInfo : ViewModelBase
{
    private bool _isInstalled;
    private string _stateBadge = "Not checked";
    private string _statusMessage = string.Empty;
    private RepairStatus _status;

    /// <summary>Identifies the package for <c>RuntimeManagerService</c>.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>The package's name, as shown to the user.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>File name pattern of the vendor's installer looked for in the offline folder.</summary>
    public string InstallerFileName { get; init; } = string.Empty;

    /// <summary>The package's winget identifier, used when no offline installer is found.</summary>
    public string WingetId { get; init; } = string.Empty;

    /// <summary>True when the last audit found the package.</summary>
    public bool IsInstalled
    {
        get => _isInstalled;
        set => SetProperty(ref _isInstalled, value);
    }

    /// <summary>Short state from the last audit: Installed or Missing.</summary>
    public string StateBadge
    {
        get => _stateBadge;
        set => SetProperty(ref _stateBadge, value);
    }

    /// <summary>The installed version, or the outcome of the last install.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>Progress of the last install.</summary>
    public RepairStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }
}
