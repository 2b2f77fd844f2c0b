namespace PrivaVex.Core.Configuration;

/// <summary>
/// Operation log housekeeping.
/// </summary>
public sealed class LogOptions
{
    /// <summary>Logs older than this many days are deleted at start-up.</summary>
    public int RetentionDays { get; set; } = 30;
}
