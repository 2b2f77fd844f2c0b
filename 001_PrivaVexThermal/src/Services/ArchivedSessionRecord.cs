namespace PrivaVex.Thermal.Services;

/// <summary>
/// One chat turn of an archived diagnostic session, with any command blocks it carried.
/// </summary>
public sealed class ArchivedMessageRecord
{
    public string Role { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to local time at construction, not at archiving.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    public List<string> Commands { get; set; } = new();
}

/// <summary>
/// An archived diagnostic session: its title, creation time, optional health score and
/// the chat turns it holds.
/// </summary>
public sealed class ArchivedSessionRecord
{
    public int? HealthScore { get; set; }

    /// <summary>
    /// Computed on every access from the current title and message count.
    /// </summary>
    public string DisplayText => $"{CreatedAt:yyyy-MM-dd HH:mm} — {Title} ({Messages.Count} messages)";

    /// <summary>
    /// Defaults to 32 hex characters without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Title { get; set; } = "Diagnostic Session";

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public List<ArchivedMessageRecord> Messages { get; set; } = new();
}
