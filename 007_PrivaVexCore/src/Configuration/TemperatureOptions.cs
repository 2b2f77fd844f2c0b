namespace PrivaVex.Core.Configuration;

/// <summary>
/// Live temperature monitoring: poll rate, display, alert thresholds and logging.
/// </summary>
public sealed class TemperatureOptions
{
    /// <summary>Sensor poll interval in milliseconds; the interval the monitor uses.</summary>
    public int PollIntervalMs { get; set; } = 1000;

    /// <summary>The poll interval rounded to whole seconds, kept in step with <see cref="PollIntervalMs"/>.</summary>
    public int PollIntervalSeconds { get; set; } = 1;

    /// <summary>The unit temperatures are shown in.</summary>
    public TemperatureUnit DefaultUnit { get; set; } = TemperatureUnit.Celsius;

    /// <summary>Whether a sound plays when a sensor turns critical.</summary>
    public bool SoundAlert { get; set; }

    /// <summary>Whether a changed reading is highlighted.</summary>
    public bool HighlightChanges { get; set; } = true;

    /// <summary>Minimum, maximum and average columns.</summary>
    public TemperatureStatisticsOptions Statistics { get; set; } = new();

    /// <summary>Warning and critical thresholds per device category.</summary>
    public TemperatureAlertOptions Alert { get; set; } = new();

    /// <summary>Seconds between logged rows.</summary>
    public int LoggingIntervalSeconds { get; set; } = 1;

    /// <summary>Where and how sensor rows are logged.</summary>
    public TemperatureLoggingOptions Logging { get; set; } = new();
}
