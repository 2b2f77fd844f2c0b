// Stand-in for the product maker's OBLAVIO AI / ticket gateway and its AI chat endpoint, which
// can't be had here. It answers on 127.0.0.1 the calls the program makes: the credentials, an
// OpenAI-compatible chat completion (a plain stand-in reply built from the request, no AI model),
// and the ticket list and diagnostic syncs (tickets kept in memory, syncs recorded). It also
// stands in for the OBLAVIODesk download server, serving the files of a local folder.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OblavioGateway;

/// <summary>A ticket the stand-in keeps in memory.</summary>
public sealed record StandInTicket(string TicketNumber, string CustomerName, string Issue, string Status);

/// <summary>One diagnostic sync the stand-in received.</summary>
public sealed record TicketSyncRecord(
    string TicketNumber, string CustomerSummary, string InternalNotes, int? HealthScore, DateTimeOffset ReceivedAt);

/// <summary>
/// The stand-in gateway. Routes are a method plus a path whose <c>{name}</c> segments are
/// captured; <see cref="Map"/> adds more.
/// </summary>
public sealed class GatewayServer : IDisposable
{
    /// <summary>The port the program's default settings point at.</summary>
    public const int DefaultPort = 5095;

    private static readonly string[] ActiveStatuses = ["RECEIVED", "DIAGNOSING", "IN_PROGRESS"];

    private readonly HttpListener _listener = new();
    private readonly List<(string Method, Regex Path, Func<HttpListenerContext, Match, Task> Handler)> _routes = [];
    private readonly ConcurrentDictionary<string, StandInTicket> _tickets = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<TicketSyncRecord> _syncs = new();
    private readonly string _sessionToken = "standin-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    private Task? _loop;

    /// <summary>
    /// Prepares the routes and tickets; <see cref="Start"/> opens the port. Files in
    /// <paramref name="downloadsDirectory"/> are served under <c>/downloads/</c>.
    /// </summary>
    public GatewayServer(int port = DefaultPort, string downloadsDirectory = "downloads")
    {
        Port = port;
        DownloadsDirectory = Path.GetFullPath(downloadsDirectory);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");

        foreach (var ticket in new StandInTicket[]
                 {
                     new("TK-1001", "Stand-in customer A", "Laptop shuts down under load", "RECEIVED"),
                     new("TK-1002", "Stand-in customer B", "Slow start-up", "IN_PROGRESS"),
                     new("TK-0999", "Stand-in customer C", "Screen replaced", "COMPLETED"),
                 })
        {
            _tickets[ticket.TicketNumber] = ticket;
        }

        Map("GET", "/api/ai/config", HandleConfigAsync);
        Map("POST", "/api/ai/chat/completions", HandleChatAsync);
        Map("GET", "/api/ai/tickets/active", HandleActiveTicketsAsync);
        Map("POST", "/api/ai/tickets/{number}/diagnostic", HandleSyncAsync);
        Map("GET", "/downloads/{file}", HandleDownloadAsync);
    }

    /// <summary>The folder whose files <c>/downloads/{file}</c> serves.</summary>
    public string DownloadsDirectory { get; }

    /// <summary>The port listened on.</summary>
    public int Port { get; }

    /// <summary><c>http://127.0.0.1:PORT</c>.</summary>
    public string BaseUrl { get; }

    /// <summary>The diagnostic syncs received, oldest first.</summary>
    public IReadOnlyList<TicketSyncRecord> Syncs => _syncs.ToArray();

    /// <summary>The tickets as they stand now.</summary>
    public IReadOnlyCollection<StandInTicket> Tickets => _tickets.Values.ToArray();

    /// <summary>
    /// Adds a route: <paramref name="path"/> may hold <c>{name}</c> segments, read from the
    /// match's groups by name.
    /// </summary>
    public void Map(string method, string path, Func<HttpListenerContext, Match, Task> handler)
    {
        var pattern = "^" + Regex.Replace(Regex.Escape(path), @"\\\{(\w+)}", "(?<$1>[^/]+)") + "/?$";
        _routes.Add((method, new Regex(pattern, RegexOptions.IgnoreCase), handler));
    }

    /// <summary>Starts listening.</summary>
    public void Start()
    {
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Stops listening.</summary>
    public void Stop()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    /// <summary>Writes <paramref name="body"/> as JSON with <paramref name="status"/>.</summary>
    public static async Task WriteJsonAsync(HttpListenerContext context, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => DispatchAsync(context));
        }
    }

    private async Task DispatchAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url?.AbsolutePath ?? "/";
            foreach (var (method, regex, handler) in _routes)
            {
                var match = regex.Match(path);
                if (match.Success && string.Equals(method, context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                {
                    await handler(context, match);
                    return;
                }
            }

            await WriteJsonAsync(context, 404, new { error = $"No stand-in route for {context.Request.HttpMethod} {path}." });
        }
        catch (Exception ex)
        {
            try
            {
                await WriteJsonAsync(context, 500, new { error = ex.Message });
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }
    }

    /// <summary>The technician hash and bearer token the caller sent; empty when absent.</summary>
    private static (string Token, string Hash) Caller(HttpListenerContext context)
    {
        var auth = context.Request.Headers["Authorization"] ?? string.Empty;
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : string.Empty;
        return (token, context.Request.Headers["X-Technician-Hash"]?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// The maker's gateway checks the token and technician password against its accounts; this
    /// stand-in keeps none and accepts any non-empty pair.
    /// </summary>
    private static async Task<bool> RequireCallerAsync(HttpListenerContext context)
    {
        var (token, hash) = Caller(context);
        if (token.Length > 0 && hash.Length > 0)
        {
            return true;
        }

        await WriteJsonAsync(context, 401, new { error = new { message = "A client token and the technician password are required." } });
        return false;
    }

    private static async Task<JsonNode?> ReadJsonAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>The credentials; the session token is handed out only with a technician hash.</summary>
    private Task HandleConfigAsync(HttpListenerContext context, Match _)
    {
        var (_, hash) = Caller(context);
        return WriteJsonAsync(context, 200, new
        {
            provider = "oblavio-gateway-stand-in",
            baseUrl = BaseUrl + "/api/ai",
            apiKey = string.Empty,
            clientToken = hash.Length > 0 ? _sessionToken : string.Empty,
            model = "stand-in",
        });
    }

    /// <summary>
    /// An OpenAI-style chat completion whose message is the JSON reply the program asks for:
    /// a stand-in notice quoting the last user turn, and one harmless command unless the request
    /// carries command results.
    /// </summary>
    private static async Task HandleChatAsync(HttpListenerContext context, Match _)
    {
        if (!await RequireCallerAsync(context))
        {
            return;
        }

        var request = await ReadJsonAsync(context);
        var messages = request?["messages"]?.AsArray() ?? [];
        var lastUser = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? string.Empty;
        var model = request?["model"]?.GetValue<string>() ?? "stand-in";
        bool hasResults = messages.Any(m => m?["content"]?.GetValue<string>().Contains("COMMAND EXECUTION RESULTS") == true);

        var quoted = lastUser.Length > 300 ? lastUser[..300] + "…" : lastUser;
        var reply = new JsonObject
        {
            ["analysis"] = $"This answer comes from the OBLAVIO gateway stand-in, not from an AI model. " +
                           $"It received {messages.Count} message(s) for model '{model}'; the last one read: \"{quoted}\"." +
                           (hasResults ? " It received command results and proposes no further command." : string.Empty),
            ["commands"] = hasResults
                ? new JsonArray()
                : new JsonArray(new JsonObject
                {
                    ["command"] = "hostname",
                    ["description"] = "Shows this PC's name (a harmless stand-in command).",
                    ["risk"] = "Safe",
                }),
        };

        await WriteJsonAsync(context, 200, new
        {
            id = "chatcmpl-standin-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[]
            {
                new { index = 0, message = new { role = "assistant", content = reply.ToJsonString() }, finish_reason = "stop" },
            },
        });
    }

    private async Task HandleActiveTicketsAsync(HttpListenerContext context, Match _)
    {
        if (!await RequireCallerAsync(context))
        {
            return;
        }

        var active = _tickets.Values
            .Where(t => ActiveStatuses.Contains(t.Status))
            .OrderBy(t => t.TicketNumber)
            .Select(t => new { ticketNumber = t.TicketNumber, customerName = t.CustomerName, issue = t.Issue, status = t.Status });
        await WriteJsonAsync(context, 200, new { tickets = active });
    }

    /// <summary>Records the sync; a received ticket moves on to diagnosing.</summary>
    private async Task HandleSyncAsync(HttpListenerContext context, Match match)
    {
        if (!await RequireCallerAsync(context))
        {
            return;
        }

        var number = Uri.UnescapeDataString(match.Groups["number"].Value);
        if (!_tickets.TryGetValue(number, out var ticket))
        {
            await WriteJsonAsync(context, 404, new { success = false, error = $"Ticket #{number} not found." });
            return;
        }

        var body = await ReadJsonAsync(context);
        _syncs.Enqueue(new TicketSyncRecord(
            ticket.TicketNumber,
            body?["customerSummary"]?.GetValue<string>() ?? string.Empty,
            body?["internalNotes"]?.GetValue<string>() ?? string.Empty,
            body?["healthScore"] is JsonValue score ? score.GetValue<int>() : null,
            DateTimeOffset.Now));
        if (ticket.Status == "RECEIVED")
        {
            _tickets[ticket.TicketNumber] = ticket with { Status = "DIAGNOSING" };
        }

        await WriteJsonAsync(context, 200, new { success = true, message = $"Diagnostic synced to ticket #{ticket.TicketNumber}." });
    }

    /// <summary>Streams a file of <see cref="DownloadsDirectory"/> with its length, or 404.</summary>
    private async Task HandleDownloadAsync(HttpListenerContext context, Match match)
    {
        var path = Path.Combine(DownloadsDirectory, Path.GetFileName(Uri.UnescapeDataString(match.Groups["file"].Value)));
        if (!File.Exists(path))
        {
            await WriteJsonAsync(context, 404, new { error = $"No file {Path.GetFileName(path)} in {DownloadsDirectory}." });
            return;
        }

        await using var file = File.OpenRead(path);
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength64 = file.Length;
        await file.CopyToAsync(context.Response.OutputStream);
        context.Response.Close();
    }
}
