namespace PrivaVex.BootRepair.Models;

/// <summary>
/// Declared in rising severity; anything relying on the numeric values depends on this order.
/// Declared order gives Ok=0, Warning=1, Error=2; default(FindingStatus) is Ok.
/// </summary>
public enum FindingStatus
{
    Ok,
    Warning,
    Error,
}

/// <summary>One named check and its outcome, for the diagnostic report.</summary>
public sealed class BootFinding
{
    public FindingStatus Status { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;

    /// <summary>Plain-language suggested fix, empty when nothing is wrong.</summary>
    public string SuggestedAction { get; init; } = string.Empty;

    /// <summary>Volume or disk the finding applies to, empty for machine-wide findings.</summary>
    public string Scope { get; init; } = string.Empty;

    public bool HasAction => !string.IsNullOrEmpty(SuggestedAction);

    /// <summary>
    /// Any status other than Ok or Warning, including undefined values, shows the error mark.
    /// </summary>
    public string Glyph => Status switch
    {
        FindingStatus.Ok => "✓",
        FindingStatus.Warning => "⚠",
        _ => "✗",
    };
}
