using PrivaVex.Core.Configuration;
using PrivaVex.DeviceDetails.Models;

namespace PrivaVex.DeviceDetails.Analysis;

/// <summary>
/// Pure, stateless scoring helpers shared by <see cref="UpgradeAnalyzer"/>. A dimension that cannot be
/// measured is marked unavailable and contributes neither score nor weight.
/// </summary>
public static class UpgradeScoring
{
    /// <summary>
    /// Combines one unit's dimension set. Weights are normalised to the actually-available subset —
    /// an unavailable dimension contributes neither score nor weight. Returns 0 when no dimension
    /// is available.
    /// </summary>
    public static double Combine(IReadOnlyList<ScoreDimension> dimensions)
    {
        ArgumentNullException.ThrowIfNull(dimensions);

        double weighted = 0d;
        double totalWeight = 0d;

        foreach (ScoreDimension dim in dimensions)
        {
            // A dimension with zero or negative weight is ignored just like an unavailable one.
            if (!dim.IsAvailable || dim.Weight <= 0)
            {
                continue;
            }

            // Values are clamped to 0–100, so the combined score stays in that range.
            weighted += dim.Weight * Math.Clamp(dim.Value, 0d, 100d);
            totalWeight += dim.Weight;
        }

        // Example: weights 2 and 1, values 80 and 20, third dimension unavailable, gives (160 +
        // 20) / 3 = 60.
        return totalWeight > 0d ? weighted / totalWeight : 0d;
    }

    /// <summary>Map a score to its display band.</summary>
    public static UpgradeBand Band(double score, UpgradeBands bands)
    {
        ArgumentNullException.ThrowIfNull(bands);
        // Thresholds are inclusive, and Strong is tested first.
        return score >= bands.Strong ? UpgradeBand.Strong
            : score >= bands.Moderate ? UpgradeBand.Moderate
            : UpgradeBand.Low;
    }

    /// <summary>
    /// Capacity headroom measured relative to the platform's maximum supported total, never to a
    /// fixed GB threshold.
    /// </summary>
    public static double CapacityHeadroom(long? platformMaxBytes, long? currentBytes)
    {
        if (platformMaxBytes is not > 0 || currentBytes is null)
        {
            return 0d;
        }

        long max = platformMaxBytes.Value;
        long current = currentBytes.Value;
        // Example: 64 GB max with 16 GB installed gives 75. Installed above max clamps to 0.
        return Math.Clamp(100d * (max - current) / max, 0d, 100d);
    }

    /// <summary>
    /// Headroom fraction for a free/total slot pair, as a flat free/total ratio.
    /// </summary>
    public static double SlotHeadroom(int? free, int? total)
    {
        if (free is not int f || total is not > 0 || total is not int t)
        {
            return 0d;
        }

        // Example: 1 of 4 slots free gives 25.
        return Math.Clamp(100d * f / t, 0d, 100d);
    }
}
