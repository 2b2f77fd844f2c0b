namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// The bucket an upgrade candidate's score falls into, from the inclusive score lines of
/// <see cref="PrivaVex.Core.Configuration.UpgradeBands"/>.
/// </summary>
public enum UpgradeBand
{
    /// <summary>No band applies (a candidate that was never scored).</summary>
    NotApplicable,

    /// <summary>Below the moderate line.</summary>
    Low,

    /// <summary>At or above the moderate line, below the strong line.</summary>
    Moderate,

    /// <summary>At or above the strong line.</summary>
    Strong,
}
