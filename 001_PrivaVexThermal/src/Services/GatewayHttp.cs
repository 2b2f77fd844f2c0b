using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// What the OBLAVIO AI gateway calls share: one HTTP client, the routes beside the chat URL, the
/// client token and technician password hash headers, and reading the gateway's errors.
/// </summary>
internal static class GatewayHttp
{
    /// <summary>Header carrying the technician password hash.</summary>
    internal const string TechnicianHashHeader = "X-Technician-Hash";

    /// <summary>Shared client; a chat completion may take minutes.</summary>
    internal static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// The gateway's base: the URL less a last <c>/chat</c> or <c>/config</c> segment, so
    /// <c>…/api/ai/chat</c> gives <c>…/api/ai</c>.
    /// </summary>
    internal static string BaseOf(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        foreach (var leaf in new[] { "/chat", "/config" })
        {
            if (trimmed.EndsWith(leaf, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[..^leaf.Length];
            }
        }

        return trimmed;
    }

    /// <summary>A request with the bearer token and the technician hash when they are set.</summary>
    internal static HttpRequestMessage CreateRequest(HttpMethod method, string url, string? token, string? passwordHash)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }

        if (!string.IsNullOrWhiteSpace(passwordHash))
        {
            request.Headers.Add(TechnicianHashHeader, passwordHash);
        }

        return request;
    }

    /// <summary>
    /// Reads the body; a 401 or 403 throws <see cref="UnauthorizedAccessException"/>, any other
    /// failure status <see cref="HttpRequestException"/>, both with the gateway's error text.
    /// </summary>
    internal static async Task<string> ReadSuccessBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return body;
        }

        var detail = ReadError(body) ?? response.ReasonPhrase ?? "no detail";
        var message = $"The gateway answered {(int)response.StatusCode}: {detail}";
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new UnauthorizedAccessException(message);
        }

        throw new HttpRequestException(message, null, response.StatusCode);
    }

    /// <summary>
    /// The error text of a body shaped <c>{"error":"…"}</c> or <c>{"error":{"message":"…"}}</c>;
    /// null for any other body.
    /// </summary>
    internal static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                {
                    return error.GetString();
                }

                if (error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("message", out var message) &&
                    message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON: the status alone describes the failure.
        }

        return null;
    }
}
