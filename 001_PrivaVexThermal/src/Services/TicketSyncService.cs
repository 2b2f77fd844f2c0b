using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace PrivaVex.Thermal.Services;

/// <summary>An open workshop ticket as the gateway lists it.</summary>
/// <param name="TicketNumber">The ticket number, such as "TK-1042".</param>
/// <param name="CustomerName">The customer the ticket belongs to.</param>
/// <param name="Issue">The fault the customer reported.</param>
public sealed record RemoteTicketItem(string TicketNumber, string CustomerName, string Issue);

/// <summary>The gateway's answer to a diagnostic sync.</summary>
/// <param name="Success">True when the ticket was updated.</param>
/// <param name="Message">The gateway's confirmation text.</param>
/// <param name="Error">Why the sync failed; null on success.</param>
public sealed record TicketSyncResult(bool Success, string Message, string? Error);

/// <summary>
/// Lists the workshop's active tickets on the OBLAVIO gateway and writes a diagnosis into one:
/// the customer summary goes to the customer's tracking page, the notes to the workshop's
/// internal log.
/// </summary>
public sealed class TicketSyncService
{
    private const int MaxTicketNumberLength = 32;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The tickets in progress (received, diagnosing, in progress) at the gateway beside
    /// <paramref name="gatewayUrl"/>.
    /// </summary>
    public async Task<IReadOnlyList<RemoteTicketItem>> GetActiveTicketsAsync(
        string gatewayUrl, string passwordHash, string clientToken, CancellationToken ct = default)
    {
        using var request = GatewayHttp.CreateRequest(
            HttpMethod.Get, GatewayHttp.BaseOf(gatewayUrl) + "/tickets/active", clientToken, passwordHash);
        using var response = await GatewayHttp.Client.SendAsync(request, ct).ConfigureAwait(false);
        var body = await GatewayHttp.ReadSuccessBodyAsync(response, ct).ConfigureAwait(false);

        var list = JsonSerializer.Deserialize<TicketList>(body, JsonOptions);
        return list?.Tickets?.Where(t => !string.IsNullOrWhiteSpace(t.TicketNumber)).ToList() ?? [];
    }

    /// <summary>
    /// Sends the diagnosis to ticket <paramref name="ticketNumber"/> (sanitized again here). A
    /// gateway that refuses gives a failed result with its reason; an unreachable one throws.
    /// </summary>
    public async Task<TicketSyncResult> SyncDiagnosticAsync(
        string gatewayUrl,
        string passwordHash,
        string clientToken,
        string ticketNumber,
        string customerSummary,
        string internalNotes,
        int? healthScore,
        CancellationToken ct = default)
    {
        var number = SanitizeTicketNumber(ticketNumber);
        if (number.Length == 0)
        {
            return new TicketSyncResult(false, string.Empty, "No ticket number.");
        }

        var url = GatewayHttp.BaseOf(gatewayUrl) + "/tickets/" + Uri.EscapeDataString(number) + "/diagnostic";
        using var request = GatewayHttp.CreateRequest(HttpMethod.Post, url, clientToken, passwordHash);
        request.Content = JsonContent.Create(
            new { customerSummary, internalNotes, healthScore, syncedAt = DateTimeOffset.Now }, options: JsonOptions);
        using var response = await GatewayHttp.Client.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return new TicketSyncResult(false, string.Empty,
                GatewayHttp.ReadError(body) ?? $"The gateway answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        var answer = JsonSerializer.Deserialize<SyncAnswer>(body, JsonOptions);
        return answer is { Success: true }
            ? new TicketSyncResult(true, answer.Message ?? $"Ticket #{number} updated.", null)
            : new TicketSyncResult(false, answer?.Message ?? string.Empty, answer?.Error ?? "The gateway did not confirm the sync.");
    }

    /// <summary>
    /// The ticket number as the gateway keys it: letters, digits and hyphens only, upper case,
    /// without leading or trailing hyphens, at most 32 characters; "#tk-1042 " gives "TK-1042".
    /// </summary>
    public static string SanitizeTicketNumber(string? ticketNumber)
    {
        var sb = new StringBuilder();
        foreach (char c in ticketNumber ?? string.Empty)
        {
            if (char.IsAsciiLetterOrDigit(c) || c == '-')
            {
                sb.Append(char.ToUpperInvariant(c));
            }
        }

        var number = sb.ToString().Trim('-');
        return number.Length > MaxTicketNumberLength ? number[..MaxTicketNumberLength] : number;
    }

    private sealed record TicketList(List<RemoteTicketItem>? Tickets);

    private sealed record SyncAnswer(bool Success, string? Message, string? Error);
}
