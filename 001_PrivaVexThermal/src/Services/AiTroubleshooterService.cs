using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Talks to the OBLAVIO AI gateway: fetches the chat credentials, asks an OpenAI-compatible chat
/// completion for a diagnosis with proposed commands, and runs an approved command in PowerShell.
/// </summary>
public sealed class AiTroubleshooterService : IAiTroubleshooterService
{
    /// <summary>Longest a proposed command may run; sfc and DISM can take this long.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(30);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Asks for the reply shape that <see cref="ParseCompletion"/> reads.</summary>
    private const string SystemPrompt =
        "You are OBLAVIO AI, a Windows PC repair assistant working beside a service technician. " +
        "Diagnose from the technician's description and the context given, and propose Windows PowerShell " +
        "commands that gather evidence or repair the fault, read-only ones first. " +
        "Reply with one JSON object only: {\"analysis\": \"your explanation\", \"commands\": " +
        "[{\"command\": \"PowerShell command\", \"description\": \"what it does\", \"risk\": \"Safe|Caution|HighRisk\"}]}. " +
        "Use an empty commands list when no command is needed.";

    private readonly ProcessRunner _runner = new("ai-commands");

    /// <inheritdoc />
    public async Task<AiCredentialConfig> FetchCredentialsAsync(string? endpointUrl = null, CancellationToken ct = default)
    {
        var ai = AppConfig.Load().Ai;
        var url = !string.IsNullOrWhiteSpace(endpointUrl) ? endpointUrl
            : !string.IsNullOrWhiteSpace(ai.GatewayUrl) ? ai.GatewayUrl
            : ai.ConfigEndpointUrl;
        // The chat gateway's credentials sit beside it at …/config.
        if (url.TrimEnd('/').EndsWith("/chat", StringComparison.OrdinalIgnoreCase))
        {
            url = GatewayHttp.BaseOf(url) + "/config";
        }

        using var request = GatewayHttp.CreateRequest(HttpMethod.Get, url, ai.ClientToken, TechnicianAuthSession.AuthenticatedHash);
        using var response = await GatewayHttp.Client.SendAsync(request, ct).ConfigureAwait(false);
        var body = await GatewayHttp.ReadSuccessBodyAsync(response, ct).ConfigureAwait(false);

        var credentials = JsonSerializer.Deserialize<AiCredentialConfig>(body)
            ?? throw new InvalidDataException("The gateway sent no credentials.");
        if (JsonNode.Parse(body)?["model"] is not JsonValue model ||
            string.IsNullOrWhiteSpace(model.GetValue<string>()))
        {
            credentials.Model = ai.DefaultModel ?? credentials.Model;
        }

        return credentials;
    }

    /// <inheritdoc />
    public async Task<AiTroubleshootResponse> ConsultAiAsync(
        string prompt,
        string systemContext,
        IReadOnlyList<AiChatMessage> history,
        AiCredentialConfig credentials,
        CancellationToken ct = default)
    {
        var token = new[] { credentials.ApiKey, credentials.ClientToken, AppConfig.Load().Ai.ClientToken }
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        var url = credentials.BaseUrl.TrimEnd('/') + "/chat/completions";

        using var request = GatewayHttp.CreateRequest(HttpMethod.Post, url, token, credentials.PasswordHash);
        request.Content = new StringContent(
            BuildChatRequest(prompt, systemContext, history, credentials.Model).ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await GatewayHttp.Client.SendAsync(request, ct).ConfigureAwait(false);
        var body = await GatewayHttp.ReadSuccessBodyAsync(response, ct).ConfigureAwait(false);
        return ParseCompletion(body);
    }

    /// <inheritdoc />
    public async Task ExecuteCommandAsync(AiProposedCommand command, CancellationToken ct = default)
    {
        command.IsExecuting = true;
        try
        {
            var (fileName, arguments) = ShellFor(command.CommandText);
            var stopwatch = Stopwatch.StartNew();
            var result = await _runner.RunAsync(fileName, arguments, CommandTimeout, ct);
            stopwatch.Stop();

            var output = new StringBuilder(result.StdOut);
            if (result.StdErr.Length > 0)
            {
                output.AppendLine("[stderr]").Append(result.StdErr);
            }

            if (result.TimedOut)
            {
                output.AppendLine($"[Stopped after {CommandTimeout.TotalMinutes:0} minutes]");
            }

            // Duration first: its setter does not refresh StatusText, the later ones do.
            command.DurationMs = stopwatch.ElapsedMilliseconds;
            command.Output = output.ToString();
            command.ExitCode = result.ExitCode;
            command.IsExecuted = true;
        }
        finally
        {
            command.IsExecuting = false;
        }
    }

    /// <summary>
    /// The chat completion body: the system prompt with the context, then the history, then the
    /// prompt unless the history already ends with it as the user's turn.
    /// </summary>
    internal static JsonObject BuildChatRequest(string prompt, string systemContext, IReadOnlyList<AiChatMessage> history, string model)
    {
        var system = string.IsNullOrWhiteSpace(systemContext)
            ? SystemPrompt
            : SystemPrompt + "\n\nCONTEXT FROM THE PC:\n" + systemContext.Trim();
        var messages = new JsonArray { Message("system", system) };
        foreach (var turn in history)
        {
            messages.Add(Message(turn.IsAssistant ? "assistant" : "user", turn.Content));
        }

        if (history.Count == 0 || !history[^1].IsUser || history[^1].Content.Trim() != prompt.Trim())
        {
            messages.Add(Message("user", prompt));
        }

        return new JsonObject { ["model"] = model, ["messages"] = messages };

        static JsonObject Message(string role, string content) => new() { ["role"] = role, ["content"] = content };
    }

    /// <summary>
    /// Reads a chat completion: the first choice's message is the JSON reply asked for (possibly
    /// fenced as a code block); a message that is not such JSON is taken whole as the analysis.
    /// Proposed commands with no command text are dropped.
    /// </summary>
    internal static AiTroubleshootResponse ParseCompletion(string body)
    {
        var content = JsonNode.Parse(body)?["choices"] is JsonArray { Count: > 0 } choices &&
                      choices[0]?["message"]?["content"] is JsonValue text
            ? text.GetValue<string>()
            : throw new InvalidDataException("The AI reply holds no message.");
        var response = new AiTroubleshootResponse { RawJson = body, Analysis = content.Trim() };

        int start = content.IndexOf('{');
        int end = content.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return response;
        }

        try
        {
            var reply = JsonNode.Parse(content[start..(end + 1)]);
            if (reply?["analysis"] is JsonValue analysis)
            {
                response.Analysis = analysis.GetValue<string>().Trim();
            }

            if (reply?["commands"] is JsonArray commands)
            {
                response.ProposedCommands = commands
                    .Select(c => c.Deserialize<AiProposedCommand>(JsonOptions))
                    .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.CommandText))
                    .Select(c => c!)
                    .ToList();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Prose with braces in it: the whole message stays the analysis.
        }

        return response;
    }

    /// <summary>
    /// PowerShell on Windows, given the command encoded so no quoting can break it; the POSIX
    /// shell elsewhere.
    /// </summary>
    private static (string FileName, string Arguments) ShellFor(string commandText)
    {
        if (OperatingSystem.IsWindows())
        {
            var script = "$ProgressPreference = 'SilentlyContinue'; " + commandText;
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return ("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded);
        }

        // The argument string is split by the Windows rules on every platform: backslashes are
        // doubled only where a quote follows them.
        var quoted = new StringBuilder("-c \"");
        int backslashes = 0;
        foreach (char c in commandText)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }

        return ("/bin/sh", quoted.Append('\\', backslashes * 2).Append('"').ToString());
    }
}
