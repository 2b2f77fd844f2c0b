namespace PrivaVex.Core.Configuration;

/// <summary>
/// One category's warning and critical temperatures, in degrees Celsius.
/// </summary>
public sealed class SensorThresholdOptions
{
    /// <summary>A reading at or above this is a warning.</summary>
    public int WarnC { get; set; }

    /// <summary>A reading at or above this is critical.</summary>
    public int CritC { get; set; }
}
