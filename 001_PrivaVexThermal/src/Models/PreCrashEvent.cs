namespace PrivaVex.Thermal.Models;

/// <summary>
/// A single abnormal-event record gathered from the unexpected-shutdown
/// window.
/// </summary>
public sealed class PreCrashEvent
{
    /// <summary>
    /// Gets the event time.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets the event provider/source name.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Gets the event level name.
    /// </summary>
    public string Level { get; init; } = string.Empty;

    /// <summary>
    /// Gets the event ID.
    /// </summary>
    public int EventId { get; init; }

    /// <summary>
    /// Gets the trimmed single-line event description.
    /// </summary>
    public string Description { get; init; } = string.Empty;
}
