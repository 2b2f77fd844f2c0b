using System.Globalization;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// One ranked upgrade (or replacement-only) suggestion, bucketed into a band
/// by its score.
/// </summary>
public sealed class UpgradeCandidate
{
    /// <summary>The specific upgrade in plain language (e.g. "64 GB total"); empty for the muted-entry sentinel.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Rank of the suggestion.</summary>
    public int Rank { get; init; }

    /// <summary>Priority score.</summary>
    public double Score { get; init; }

    /// <summary>The score's bucket; <see cref="UpgradeBand.Low"/> for the muted-entry sentinel.</summary>
    public UpgradeBand Band { get; init; }

    /// <summary>Why this was suggested; for the muted-entry sentinel, the message to show instead.</summary>
    public string Rationale { get; init; } = string.Empty;

    /// <summary>True for a "Replacement" entry — the current part cannot be upgraded in place.</summary>
    public bool IsReplacementOnly { get; init; }

    /// <summary>True for the no-actionable-upgrade sentinel.</summary>
    public bool IsMuted { get; init; }

    /// <summary>The score as a plain whole number, never a percentage.</summary>
    public string ScoreText => Score.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>The rank; "-" when <see cref="IsMuted"/> is true.</summary>
    public string RankText => IsMuted ? "-" : Rank.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The band's enum name as shown, with no translation or spacing; the muted sentinel always
    /// shows the name of UpgradeBand.Low because Muted sets that band.
    /// </summary>
    public string BandText => Band.ToString();

    /// <summary>
    /// The no-actionable-upgrade sentinel: an empty name, the given message
    /// as rationale, the low band and <see cref="IsMuted"/> set.
    /// </summary>
    public static UpgradeCandidate Muted(string message) =>
        new() { Name = string.Empty, Rationale = message, Band = UpgradeBand.Low, IsMuted = true };
}
