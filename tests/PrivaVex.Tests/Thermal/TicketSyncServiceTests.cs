/*
 * Checks the ticket sync service against the shared gateway fixture: how ticket numbers are
 * cleaned, listing active tickets, syncing a diagnostic to one ticket, and the failures for an
 * unknown ticket and for a missing technician hash.
 */
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class TicketSyncServiceTests : IClassFixture<GatewayFixture>
{
    private const string Hash = "0f1e2d";
    private const string Token = "standin-token";
    private readonly GatewayFixture _gateway;
    private readonly TicketSyncService _service = new();

    public TicketSyncServiceTests(GatewayFixture gateway) => _gateway = gateway;

    [Theory]
    [InlineData("  #tk-1042 ", "TK-1042")]
    [InlineData("TK 10/42?", "TK1042")]
    [InlineData("--", "")]
    [InlineData(null, "")]
    [InlineData("A234567890123456789012345678901234567890", "A2345678901234567890123456789012")]
    public void SanitizeTicketNumber_KeepsLettersDigitsAndHyphens(string? input, string expected)
    {
        Assert.Equal(expected, TicketSyncService.SanitizeTicketNumber(input));
    }

    [Fact]
    public async Task ListAndSync_RoundTrip_ReachesTheTicket()
    {
        var tickets = await _service.GetActiveTicketsAsync(_gateway.GatewayUrl, Hash, Token);

        var result = await _service.SyncDiagnosticAsync(
            _gateway.GatewayUrl, Hash, Token, "#tk-1001", "Score 80/100", "CMD: hostname | Exit: 0", 80);

        Assert.Equal(["TK-1001", "TK-1002"], tickets.Select(t => t.TicketNumber));
        Assert.True(result.Success, result.Error);
        // The gateway keeps every sync it receives from all tests in this class, so the match is
        // made on these notes rather than on a count.
        var sync = Assert.Single(_gateway.Server.Syncs, s => s.InternalNotes == "CMD: hostname | Exit: 0");
        Assert.Equal(("TK-1001", "Score 80/100", (int?)80), (sync.TicketNumber, sync.CustomerSummary, sync.HealthScore));
    }

    [Fact]
    public async Task Sync_ToAnUnknownTicket_FailsWithTheGatewayReason()
    {
        var result = await _service.SyncDiagnosticAsync(_gateway.GatewayUrl, Hash, Token, "TK-4040", "summary", "", null);

        Assert.False(result.Success);
        // The gateway's reason text is expected in the result unchanged.
        Assert.Equal("Ticket #TK-4040 not found.", result.Error);
    }

    [Fact]
    public async Task GetActiveTickets_WithoutTechnicianHash_ThrowsUnauthorized()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => _service.GetActiveTicketsAsync(_gateway.GatewayUrl, string.Empty, Token));
    }
}
