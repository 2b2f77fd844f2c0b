namespace PrivaVex.Core.Configuration;

/// <summary>
/// How upgrade candidates are scored and banded.
/// </summary>
public sealed class UpgradeAnalysisOptions
{
    /// <summary>Weights of the scored dimensions.</summary>
    public UpgradeWeights Weights { get; set; } = new();

    /// <summary>Score lines of the bands.</summary>
    public UpgradeBands Bands { get; set; } = new();
}
