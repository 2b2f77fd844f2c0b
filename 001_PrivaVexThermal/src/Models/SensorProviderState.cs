namespace PrivaVex.Thermal.Models;

/// <summary>
/// Distinguishes a provider that is reporting from one that is unavailable, disabled, or
/// failed — so a health verdict is never built on a silent "no data = fine".
/// </summary>
public enum SensorProviderState
{
    /// <summary> Present and producing readings. </summary>
    Reporting,

    /// <summary> Provider gated off or runtime not installed on this machine. </summary>
    Unavailable,

    /// <summary> Deliberately disabled by the user (e.g. driver-free CPU mode). </summary>
    Disabled,

    /// <summary> Read or hardware-scan threw / connection failed. </summary>
    Failed
}
