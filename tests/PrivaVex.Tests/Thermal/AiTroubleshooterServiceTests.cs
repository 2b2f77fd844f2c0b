/*
 * Exercises the AI troubleshooter service against an in-process gateway shared through the class
 * fixture, and tests its static request-building and completion-parsing helpers on their own.
 * Network tests call FetchCredentialsAsync, then ConsultAiAsync, unlocking the technician session
 * first when they need a token or a password hash. TechnicianAuthSession is static state shared
 * across tests, so each test instance clears it on disposal. Without that, an unlock in one test
 * would leak into the locked case of another. The last two tests run commands through
 * ExecuteCommandAsync and check the recorded output, the exit code and the executing flags.
 */
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class AiTroubleshooterServiceTests : IClassFixture<GatewayFixture>, IDisposable
{
    private readonly GatewayFixture _gateway;
    /// <summary>
    /// xUnit builds a new class instance for each test case, so every test gets a fresh service and
    /// only the gateway fixture is shared.
    /// </summary>
    private readonly AiTroubleshooterService _service = new();

    public AiTroubleshooterServiceTests(GatewayFixture gateway) => _gateway = gateway;

    /// <summary>
    /// Runs after each test, so the authenticated hash set by an unlocked case cannot stay set for
    /// a later test that expects no token.
    /// </summary>
    public void Dispose() => TechnicianAuthSession.Clear();

    [Theory]
    [InlineData("/api/ai/chat", true)]
    [InlineData("/api/ai/config", true)]
    [InlineData("/api/ai/chat", false)]
    public async Task FetchCredentials_ReadsTheGatewayConfig_AndGetsATokenOnlyWhenUnlocked(string path, bool unlocked)
    {
        if (unlocked)
        {
            TechnicianAuthSession.Authenticate(TechnicianAuthSession.HashPassword("bench-password"));
        }

        var credentials = await _service.FetchCredentialsAsync(_gateway.Server.BaseUrl + path);

        // The test passes either gateway path, chat or config, and expects the base URL back as
        // the /api/ai root both times.
        Assert.Equal(_gateway.Server.BaseUrl + "/api/ai", credentials.BaseUrl);
        Assert.Equal("stand-in", credentials.Model);
        // An unlocked case must get a non-empty ClientToken, and the locked case an empty or null
        // one.
        Assert.Equal(unlocked, !string.IsNullOrEmpty(credentials.ClientToken));
    }

    [Fact]
    public async Task ConsultAi_AgainstTheGateway_ReturnsTheAnalysisAndProposedCommand()
    {
        TechnicianAuthSession.Authenticate(TechnicianAuthSession.HashPassword("bench-password"));
        var credentials = await _service.FetchCredentialsAsync(_gateway.GatewayUrl);
        // The hash is set on the credentials here; the unauthorized test below shows
        // ConsultAiAsync throws when it is missing.
        credentials.PasswordHash = TechnicianAuthSession.AuthenticatedHash;
        var history = new List<AiChatMessage> { new() { Role = "user", Content = "Fan is loud" } };

        var response = await _service.ConsultAiAsync("Fan is loud", string.Empty, history, credentials);

        // The gateway's reply is expected to echo the prompt in its analysis and to propose
        // exactly one command, hostname, rated Safe.
        Assert.Contains("Fan is loud", response.Analysis);
        var command = Assert.Single(response.ProposedCommands);
        Assert.Equal("hostname", command.CommandText);
        Assert.Equal("Safe", command.RiskLevel);
    }

    [Fact]
    public async Task ConsultAi_WithoutTechnicianHash_ThrowsUnauthorized()
    {
        // A client token alone is not enough: with no PasswordHash the call must throw
        // UnauthorizedAccessException.
        var credentials = new AiCredentialConfig { BaseUrl = _gateway.Server.BaseUrl + "/api/ai", ClientToken = "token" };

        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => _service.ConsultAiAsync("hello", string.Empty, [], credentials));
    }

    [Fact]
    public void BuildChatRequest_PutsContextInTheSystemTurn_AndSendsThePromptOnce()
    {
        var history = new List<AiChatMessage>
        {
            new() { Role = "user", Content = "PC restarts" },
            new() { Role = "assistant", Content = "Check event 41" },
            new() { Role = "user", Content = "Done" },
        };

        // The history already ends with the current prompt Done, and the expected roles show it is
        // not appended again: one system turn carrying the context, then the three history turns.
        var withHistory = AiTroubleshooterService.BuildChatRequest("Done", "CPU 97 C", history, "gpt-4o")["messages"]!.AsArray();
        // With no history and empty context the request is a system turn followed by the prompt as
        // the last user turn, two messages in all.
        var fresh = AiTroubleshooterService.BuildChatRequest("First", "", [], "gpt-4o")["messages"]!.AsArray();

        Assert.Equal(["system", "user", "assistant", "user"], withHistory.Select(m => (string)m!["role"]!));
        Assert.Contains("CPU 97 C", (string)withHistory[0]!["content"]!);
        Assert.Equal("First", (string)fresh[^1]!["content"]!);
        Assert.Equal(2, fresh.Count);
    }

    [Fact]
    public void ParseCompletion_ReadsFencedJson_KeepsRisk_AndDropsBlankCommands()
    {
        // The reply arrives inside a json code fence that the parser must strip. The third command
        // is whitespace only and has no risk, so it is expected to be dropped, leaving two
        // commands in their original order.
        const string content = "```json\n{\"analysis\":\"Drive is failing\",\"commands\":[" +
            "{\"command\":\"Get-PhysicalDisk\",\"description\":\"List disks\",\"risk\":\"Safe\"}," +
            "{\"command\":\"chkdsk C: /f\",\"description\":\"Repair\",\"risk\":\"HighRisk\"}," +
            "{\"command\":\" \",\"description\":\"Nothing\"}]}\n```";

        var response = AiTroubleshooterService.ParseCompletion(Completion(content));

        Assert.Equal("Drive is failing", response.Analysis);
        Assert.Equal(["Get-PhysicalDisk", "chkdsk C: /f"], response.ProposedCommands.Select(c => c.CommandText));
        Assert.Equal(["Safe", "HighRisk"], response.ProposedCommands.Select(c => c.RiskLevel));
    }

    [Theory]
    [InlineData("Restart the PC and try again.")]
    [InlineData("Use {braces} freely, no JSON here.")]
    public void ParseCompletion_TakesProseWholeAsTheAnalysis(string content)
    {
        // Text that is not a JSON object, including text that only contains braces, must become
        // the whole analysis unchanged, with no commands.
        var response = AiTroubleshooterService.ParseCompletion(Completion(content));

        Assert.Equal(content, response.Analysis);
        Assert.Empty(response.ProposedCommands);
    }

    [Fact]
    public void ParseCompletion_WithoutChoices_Throws()
    {
        // An empty choices array has no message to read, so the completion is rejected with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AiTroubleshooterService.ParseCompletion("{\"choices\":[]}"));
    }

    [Fact]
    public async Task ExecuteCommand_RecordsOutputExitCodeAndDuration()
    {
        // Writes one line to stdout and one to stderr, then exits with 3. The output must start
        // with the stdout text, mark the stderr part with [stderr] and keep the exit code.
        var command = new AiProposedCommand { CommandText = "echo \"it's run\"; echo oops >&2; exit 3" };

        await _service.ExecuteCommandAsync(command);

        Assert.True(command.IsExecuted);
        Assert.False(command.IsExecuting);
        Assert.Equal(3, command.ExitCode);
        Assert.StartsWith("it's run", command.Output);
        Assert.Contains("[stderr]", command.Output);
        Assert.Contains("oops", command.Output);
        Assert.True(command.DurationMs >= 0);
    }

    [Fact]
    public async Task ExecuteCommand_Cancelled_ThrowsAndLeavesTheCommandUnexecuted()
    {
        var command = new AiProposedCommand { CommandText = "sleep 20" };
        // The token fires after 300 ms, long before sleep 20 ends. Cancellation must end the wait
        // and leave the command neither executed nor flagged as executing.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.ExecuteCommandAsync(command, cts.Token));

        Assert.False(command.IsExecuted);
        Assert.False(command.IsExecuting);
    }

    /// <summary>
    /// Wraps the text as the content of the first choice's assistant message, the shape
    /// ParseCompletion reads.
    /// </summary>
    private static string Completion(string content) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["choices"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
            {
                ["message"] = new System.Text.Json.Nodes.JsonObject { ["role"] = "assistant", ["content"] = content },
            }),
        }.ToJsonString();
}
