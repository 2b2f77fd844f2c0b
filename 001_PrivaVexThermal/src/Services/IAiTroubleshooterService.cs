using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Consults an AI service for diagnostic advice on sensor telemetry / shutdown findings,
/// and executes proposed remediation commands.
/// </summary>
public interface IAiTroubleshooterService
{
    Task<AiCredentialConfig> FetchCredentialsAsync(
        string? endpointUrl = null,
        CancellationToken ct = default);

    /// <summary>
    /// credentials uses the AiCredentialConfig type that FetchCredentialsAsync returns. history is
    /// non-nullable, so pass an empty list when there are no prior turns.
    /// </summary>
    Task<AiTroubleshootResponse> ConsultAiAsync(
        string prompt,
        string systemContext,
        IReadOnlyList<AiChatMessage> history,
        AiCredentialConfig credentials,
        CancellationToken ct = default);

    /// <summary>
    /// Returns no result, so failure can only surface as an exception or cancellation.
    /// </summary>
    Task ExecuteCommandAsync(AiProposedCommand command, CancellationToken ct = default);
}
