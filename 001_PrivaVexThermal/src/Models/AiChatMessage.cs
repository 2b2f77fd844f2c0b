namespace PrivaVex.Thermal.Models;

/// <summary>
/// Represents an AI chat message in a conversation history.
/// </summary>
public sealed class AiChatMessage
{
    /// <summary>Gets or sets the role of the message sender ("user" or "assistant").</summary>
    public string Role { get; init; } = "user";

    /// <summary>Gets or sets the message content.</summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>Gets or sets the timestamp when the message was sent.</summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>Gets a value indicating whether this message is from the user.</summary>
    public bool IsUser => Role == "user";

    /// <summary>Gets a value indicating whether this message is from the AI assistant.</summary>
    public bool IsAssistant => Role == "assistant";
}
