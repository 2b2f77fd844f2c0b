using PrivaVex.Core.Mvvm;
using PrivaVex.MemoryTest.Models;

namespace PrivaVex.MemoryTest.ViewModels;

/// <summary>
/// One pattern checkbox on the RAM Test page: the pattern, its label and description, and
/// whether the operator selected it.
/// </summary>
public sealed class PatternOption : ViewModelBase
{
    private bool _isSelected;

    /// <summary>Creates an unselected option for <paramref name="pattern"/>.</summary>
    public PatternOption(MemoryTestPattern pattern, string label, string description)
    {
        Pattern = pattern;
        Label = label;
        Description = description;
    }

    /// <summary>The pattern this option runs.</summary>
    public MemoryTestPattern Pattern { get; }

    /// <summary>Checkbox caption.</summary>
    public string Label { get; }

    /// <summary>What the pattern catches, shown beside the checkbox.</summary>
    public string Description { get; }

    /// <summary>Whether the pattern is part of the next run; raises a change notice.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
