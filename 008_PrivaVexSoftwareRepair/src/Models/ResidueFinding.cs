using PrivaVex.Core.Mvvm;

namespace PrivaVex.SoftwareRepair.Models;

/// <summary>
/// A leftover of a removed program: an uninstall registry key or a program folder.
/// </summary>
public sealed class ResidueFinding : ViewModelBase
{
    private bool _isSelected = true;
    private RepairStatus _status;
    private string _statusMessage = string.Empty;

    /// <summary>The program's display name, or the folder name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The full folder path, or the registry path starting with HKLM or HKCU.</summary>
    public string PathOrKey { get; init; } = string.Empty;

    /// <summary>Whether this is a registry key, a registry value or a folder.</summary>
    public TargetType TargetType { get; init; }

    /// <summary>True when the finding is to be cleaned; findings start selected.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>Progress of the clean.</summary>
    public RepairStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>Outcome of the clean.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }
}
