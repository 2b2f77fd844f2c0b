namespace PrivaVex.Thermal.Services;

// Narrow provider-status vocabulary so the monitor service can report LibreHardwareMonitorLib's present-but-unusable failure without taking a dependency on the tool application's LibreHardwareMonitorLib provider status type.
public sealed record SensorProviderStatusContext
{
    public bool LibreHardwareMonitorEnabled { get; init; }

    public bool LibreHardwareMonitorFailed { get; init; }

    /// <summary>
    /// Nullable, and nothing in this record ties it to LibreHardwareMonitorFailed, so readers
    /// should check both.
    /// </summary>
    public string? LibreHardwareMonitorFailureReason { get; init; }
}
