using PrivaVex.Core.Mvvm;

namespace PrivaVex.SoftwareRepair.Models;

/// <summary>
/// One installed product whose activation status is audited and whose own activation can be
/// re-run with the key already installed.
/// </summary>
public sealed class LicenseFixItem : ViewModelBase
{
    private string _currentStatus = "Unknown";
    private RepairStatus _status;
    private string _statusMessage = string.Empty;

    /// <summary>Identifies the product for <c>LicenseRepairService</c>.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>The product's name, as shown to the user.</summary>
    public string TargetSoftware { get; init; } = string.Empty;

    /// <summary>True when the user ticked the product for repair.</summary>
    public bool IsSelected { get; set; }

    /// <summary>The licence status the vendor's tool reported; "Unknown" until the first audit.</summary>
    public string CurrentStatus
    {
        get => _currentStatus;
        set => SetProperty(ref _currentStatus, value);
    }

    /// <summary>Progress of the last repair.</summary>
    public RepairStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>Outcome of the last repair.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }
}
