/*
 * Holds AI service connection settings mapped to camelCase JSON keys; absent keys keep their
 * defaults of the OpenAI v1 endpoint, empty strings and the gpt-4o model.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaVex.Thermal.Models;

public sealed class AiCredentialConfig
{
    /// <summary>
    /// This is the only property without a default, so an absent key leaves it null.
    /// </summary>
    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";

    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; } = string.Empty;

    [JsonPropertyName("clientToken")]
    public string ClientToken { get; set; } = string.Empty;

    [JsonPropertyName("passwordHash")]
    public string PasswordHash { get; set; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; set; } = "gpt-4o";
}
