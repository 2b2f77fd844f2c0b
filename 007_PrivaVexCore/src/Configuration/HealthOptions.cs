namespace PrivaVex.Core.Configuration;

/// <summary>
/// Disk health assessment settings.
/// </summary>
public sealed class HealthOptions
{
    /// <summary>SMART caution thresholds.</summary>
    public HealthThresholdOptions Thresholds { get; set; } = new();
}
