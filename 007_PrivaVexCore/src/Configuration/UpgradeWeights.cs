namespace PrivaVex.Core.Configuration;

/// <summary>
/// Relative weights of the upgrade score's dimensions; 0 leaves a dimension out.
/// </summary>
public sealed class UpgradeWeights
{
    /// <summary>Weight of utilisation.</summary>
    public int Util { get; set; } = 50;

    /// <summary>Weight of capacity headroom.</summary>
    public int Capacity { get; set; } = 30;

    /// <summary>Weight of free slots.</summary>
    public int Slots { get; set; } = 20;
}
