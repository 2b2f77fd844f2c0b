namespace PrivaVex.Core.Configuration;

/// <summary>
/// One sensor's override, addressed by its stable sensor key.
/// </summary>
public sealed class PerSensorOptions
{
    /// <summary>The sensor key (<c>Source|Label</c>).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Whether the sensor is evaluated.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether the sensor's row is shown.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>A name shown instead of the sensor label; null keeps the label.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Warning temperature in Celsius; null uses the category threshold.</summary>
    public int? WarnC { get; set; }

    /// <summary>Critical temperature in Celsius; null uses the category threshold.</summary>
    public int? CritC { get; set; }
}
