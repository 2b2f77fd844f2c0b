namespace PrivaVex.Thermal.Models;

/// <summary>
/// Represents the response from the AI troubleshooting agent.
/// </summary>
public sealed class AiTroubleshootResponse
{
    /// <summary>Gets or sets the AI analysis message (explanation of the issue).</summary>
    public string Analysis { get; set; } = string.Empty;

    /// <summary>Gets or sets the list of proposed commands to run.</summary>
    public List<AiProposedCommand> ProposedCommands { get; set; } = [];

    /// <summary>Gets or sets the raw response string.</summary>
    public string RawJson { get; set; } = string.Empty;
}
