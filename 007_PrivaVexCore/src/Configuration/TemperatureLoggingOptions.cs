namespace PrivaVex.Core.Configuration;

/// <summary>
/// The sensor log: its sink and, for the file sink, the CSV layout and location.
/// </summary>
public sealed class TemperatureLoggingOptions
{
    /// <summary>In-memory buffer only, or also a CSV file.</summary>
    public TemperatureLogMode Mode { get; set; } = TemperatureLogMode.KeepAllRecorded;

    /// <summary>The CSV layout of the file sink.</summary>
    public TemperatureLogFormat Format { get; set; } = TemperatureLogFormat.Long;

    /// <summary>CSV field separator, kept exactly as typed.</summary>
    public string Separator { get; set; } = ",";

    /// <summary>.NET date/time format of the time column.</summary>
    public string TimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Folder for log files; empty means <see cref="AppConfig.ResolveLoggingDirectory"/>'s default.</summary>
    public string Directory { get; set; } = string.Empty;

    /// <summary>File logging stops after this many seconds; 0 means no limit.</summary>
    public int MaxDurationSeconds { get; set; }
}
