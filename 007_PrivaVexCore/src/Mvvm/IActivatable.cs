namespace PrivaVex.Core.Mvvm;

/// <summary>
/// A page view model that is told when the shell shows it and when it leaves the screen.
/// </summary>
public interface IActivatable
{
    /// <summary>Called each time the page becomes the selected one.</summary>
    void Activate();

    /// <summary>
    /// Called when the page's view unloads. Pages with nothing to stop keep this empty default.
    /// </summary>
    void Deactivate()
    {
    }
}
