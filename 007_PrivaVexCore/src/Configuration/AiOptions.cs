namespace PrivaVex.Core.Configuration;

/// <summary>
/// The OBLAVIO AI gateway.
/// </summary>
public sealed class AiOptions
{
    /// <summary>The AI/ticket gateway endpoint; the local stand-in server by default.</summary>
    public string GatewayUrl { get; set; } = "http://127.0.0.1:5095/api/ai/chat";

    /// <summary>The credentials endpoint used when <see cref="GatewayUrl"/> is blank.</summary>
    public string ConfigEndpointUrl { get; set; } = "http://127.0.0.1:5095/api/ai/config";

    /// <summary>The client token (<c>oblavio_live_…</c>); empty when none is saved.</summary>
    public string ClientToken { get; set; } = string.Empty;

    /// <summary>The model asked for when the gateway names none; null uses the built-in default.</summary>
    public string? DefaultModel { get; set; }
}
