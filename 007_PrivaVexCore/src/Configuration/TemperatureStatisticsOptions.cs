namespace PrivaVex.Core.Configuration;

/// <summary>
/// Per-sensor statistics shown by the monitor.
/// </summary>
public sealed class TemperatureStatisticsOptions
{
    /// <summary>Whether statistics are collected and shown.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Averaging window in seconds; 0 averages over the whole session.</summary>
    public int AveragingWindowSeconds { get; set; }
}
