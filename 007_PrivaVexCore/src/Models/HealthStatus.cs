namespace PrivaVex.Core.Models;

/// <summary>
/// Health verdict for a drive. The member names are written out with ToString() (for example
/// in benchmark reports), so renaming one changes what readers of those reports match.
/// </summary>
public enum HealthStatus
{
    /// <summary>Not assessed yet.</summary>
    Unknown,

    /// <summary>The score is in the healthy band.</summary>
    Good,

    /// <summary>The drive was found but its health could not be read in full.</summary>
    Fair,

    /// <summary>The score is in the caution band, or a caution rule was met.</summary>
    Caution,

    /// <summary>The score is in the critical band.</summary>
    Critical,

    /// <summary>The drive reports no SMART data, so no score can be given.</summary>
    SmartUnavailable,
}
