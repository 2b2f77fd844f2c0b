using PrivaVex.Core.Mvvm;

namespace PrivaVex.SoftwareRepair.Models;

/// <summary>
/// One Windows Installer repair offered on the Software Fixer page.
/// </summary>
public sealed class InstallerFixItem : ViewModelBase
{
    private RepairStatus _status;
    private string _statusMessage = string.Empty;

    /// <summary>Identifies the repair for <c>InstallerFixService.ExecuteTaskAsync</c>.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>What the repair does, as shown to the user.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>True when the user ticked the repair to be run.</summary>
    public bool IsSelected { get; set; }

    /// <summary>Progress of the last run.</summary>
    public RepairStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>Outcome of the last run.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }
}
