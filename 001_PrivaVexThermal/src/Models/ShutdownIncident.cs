using System;
using System.Collections.Generic;

namespace PrivaVex.Thermal.Models;

/// <summary>
/// Thermal, dirty-shutdown, BSOD, and hardware incident classification.
/// </summary>
public enum ShutdownIncidentType
{
    /// <summary> Overheat / thermal protection shutdown (Event 1074 + WHEA thermal / Kernel Power 41 pattern). </summary>
    ThermalCritical,

    /// <summary> Unexpected shutdown without a clean shutdown trail (e.g. Kernel Power 41 0x8000400000000000). </summary>
    DirtyPowerLoss,

    /// <summary> System bugcheck from Event 1001 / WER Report.wer or MEMORY.DMP presence. </summary>
    BlueScreen,

    /// <summary> WHEA-Logger hardware error (bad RAM, PCIe, undervolted CPU). </summary>
    HardwareError,

    /// <summary> Unexpected shutdown without a clear cause. </summary>
    OtherUnexpected
}

/// <summary>
/// One correlated shutdown incident derived from Windows Event Log signals.
/// </summary>
public sealed class ShutdownIncident
{
    /// <summary>
    /// DateTime.MinValue if never set.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Defaults to ThermalCritical, the enum's zero value, when not set in the initializer.
    /// </summary>
    public ShutdownIncidentType IncidentType { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary> Winlogon/EventLog event id that anchored the incident clock. </summary>
    public int? PrimaryEventId { get; init; }

    /// <summary> Fourth field of Kernel Power 41 (e.g. 0x8000400000000000). </summary>
    public long BugcheckCode { get; init; }

    /// <summary>
    /// Kept apart from BugcheckCode because the example 0x8000400000000000 exceeds long.MaxValue,
    /// so it is stored as a negative long, while the hex text shows the bits as logged.
    /// </summary>
    public string BugcheckCodeHex { get; init; } = string.Empty;

    /// <summary> Decoded bugcheck class name (CRITICAL_PROCESS_DIED, KMODE_EXCEPTION_NOT_HANDLED, ...). </summary>
    public string BugcheckName { get; init; } = string.Empty;

    /// <summary> First bugcheck parameter, ready to display. </summary>
    public string BugcheckParameter1 { get; init; } = string.Empty;
    /// <summary>
    /// Parameters 2 to 4 follow parameter 1's display format and stay empty, never null, when
    /// absent.
    /// </summary>
    public string BugcheckParameter2 { get; init; } = string.Empty;
    public string BugcheckParameter3 { get; init; } = string.Empty;
    public string BugcheckParameter4 { get; init; } = string.Empty;

    /// <summary> Warning events in/near the incident window (e.g. WHEA 46, Kernel-Processor-Power 37). </summary>
    public IReadOnlyList<PreCrashEvent> PreCrashSymptoms { get; init; } = Array.Empty<PreCrashEvent>();

    /// <summary>
    /// These flags are set separately from IncidentType. Several may be true for one incident.
    /// </summary>
    public bool HasThermalThrottle { get; init; }

    public bool HasGpuTdr { get; init; }

    public bool HasDiskReset { get; init; }

    public bool HasBatteryCritical { get; init; }

    public bool HasHardwareError { get; init; }

    /// <summary>
    /// Empty by default. Unlike the badge properties, it is not derived from IncidentType.
    /// </summary>
    public string TechnicianRecommendation { get; init; } = string.Empty;

    /// <summary> Short label for the incident badge (e.g. “THERMAL TRIP”). </summary>
    public string IncidentBadgeText => IncidentType switch
    {
        ShutdownIncidentType.ThermalCritical => "THERMAL TRIP",
        ShutdownIncidentType.DirtyPowerLoss => "DIRTY POWER CUT",
        ShutdownIncidentType.BlueScreen => "BSOD CRASH",
        ShutdownIncidentType.HardwareError => "WHEA HARDWARE",
        _ => "UNEXPECTED SHUTDOWN"
    };

    /// <summary> Badge color (hex) for the incident card. </summary>
    public string IncidentBadgeColor => IncidentType switch
    {
        ShutdownIncidentType.ThermalCritical => "#E5534B",
        ShutdownIncidentType.DirtyPowerLoss => "#E5A93F",
        ShutdownIncidentType.BlueScreen => "#4DA3FF",
        ShutdownIncidentType.HardwareError => "#A371F7",
        _ => "#8A8F98"
    };
}
