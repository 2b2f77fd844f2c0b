namespace PrivaVex.Thermal.Models;

/// <summary>
/// Liveness state of one hardware-monitor driver.
/// </summary>
public enum SensorProviderState
{
    /// <summary>
    /// Driver loaded and providing readable sensors.
    /// </summary>
    Reporting,

    /// <summary>
    /// Driver loaded but did not provide a reading.
    /// </summary>
    Unavailable,

    /// <summary>
    /// Driver intentionally not initialized.
    /// </summary>
    Disabled,

    /// <summary>
    /// Driver initialization failed.
    /// </summary>
    Failed
}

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
