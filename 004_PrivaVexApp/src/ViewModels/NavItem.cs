/*
 * Immutable description of one navigation entry: its title, its already-built page view model, a
 * category grouping label and an icon resource key. ToString returns the title, so a list that
 * shows the item without a template displays that title.
 */
using System.Windows;
using System.Windows.Media;

namespace PrivaVex.App.ViewModels;

public sealed class NavItem
{
    public NavItem(string title, object viewModel,
        string category = "DIAGNOSTICS", string iconKey = "IconActivity")
    {
        Title = title;
        ViewModel = viewModel;
        Category = category;
        IconKey = iconKey;
    }

    public string Title { get; }
    public object ViewModel { get; }
    public string Category { get; }
    public string IconKey { get; }

    /// <summary>Vector glyph looked up in the application resources by <see cref="IconKey"/>.</summary>
    public Geometry? IconGeometry => Application.Current?.TryFindResource(IconKey) as Geometry;

    public override string ToString() => Title;
}
