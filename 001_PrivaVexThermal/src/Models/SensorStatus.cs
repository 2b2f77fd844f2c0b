namespace PrivaVex.Thermal.Models;

public enum SensorStatus
{
    /// <summary>
    /// Ok is zero and the default, so an unset status reads Ok, not Unknown.
    /// </summary>
    Ok,
    /// <summary> Elevated but not immediately dangerous (e.g. approaching thermal limits). </summary>
    Warning,
    Critical,
    Unknown
}
