namespace PrivaVex.Core.Configuration;

/// <summary>
/// Inclusive score lines (0–100) of the upgrade bands; below <see cref="Moderate"/> is low.
/// </summary>
public sealed class UpgradeBands
{
    /// <summary>Lowest score of the strong band.</summary>
    public int Strong { get; set; } = 70;

    /// <summary>Lowest score of the moderate band.</summary>
    public int Moderate { get; set; } = 40;
}
