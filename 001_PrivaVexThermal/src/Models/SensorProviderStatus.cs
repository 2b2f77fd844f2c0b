namespace PrivaVex.Thermal.Models;

/// <summary>
/// Loaded/reporting state of one CPU/GPU hardware monitor provider.
/// </summary>
public sealed record SensorProviderStatus
{
    /// <summary>
    /// Gets the provider display name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the provider state.
    /// </summary>
    public required SensorProviderState State { get; init; }

    /// <summary>
    /// Gets the human-readable state reason when not reporting.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Gets a value indicating whether the provider is reporting a value.
    /// </summary>
    public bool IsReporting => State == SensorProviderState.Reporting;

    /// <summary>
    /// Gets the state as display text.
    /// </summary>
    public string StateText => State switch
    {
        SensorProviderState.Reporting   => "reporting",
        SensorProviderState.Unavailable => "unavailable",
        SensorProviderState.Disabled    => "off",
        SensorProviderState.Failed      => "failed",
        _                               => State.ToString(),
    };

    /// <summary>
    /// Gets the reason text, or an empty string.
    /// </summary>
    public string ReasonText => Reason ?? string.Empty;
}
