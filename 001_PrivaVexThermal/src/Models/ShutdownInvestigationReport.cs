using System;
using System.Collections.Generic;

namespace PrivaVex.Thermal.Models;

/// <summary>How concerning the overall investigation verdict looks.</summary>
public enum InvestigationVerdictLevel
{
    /// <summary>
    /// Ordered by rising severity. Healthy is zero, so it is the default VerdictLevel.
    /// </summary>
    Healthy,
    Info,
    Warning,
    Critical
}

/// <summary>
/// Full result of a shutdown / BSOD investigation: aggregate verdict, per-incident
/// breakdown, and technician-facing recommendations.
/// </summary>
public sealed class ShutdownInvestigationReport
{
    public int DaysScanned { get; init; }

    /// <summary>
    /// Set on its own. Nothing here makes it equal the sum of the per-type counts.
    /// </summary>
    public int TotalIncidents { get; init; }

    public int ThermalTripCount { get; init; }

    public int PowerCutCount { get; init; }

    public int BsodCount { get; init; }

    public int HardwareErrorCount { get; init; }

    public int OtherCount { get; init; }

    /// <summary> Verdict headline (e.g. “The system shut down due to overheating or thermal protection.”). </summary>
    public string PrimaryVerdict { get; init; } = string.Empty;

    public string VerdictSummary { get; init; } = string.Empty;

    public InvestigationVerdictLevel VerdictLevel { get; init; }

    public IReadOnlyList<string> TechnicianRecommendations { get; init; } = Array.Empty<string>();

    public IReadOnlyList<ShutdownIncident> Incidents { get; init; } = Array.Empty<ShutdownIncident>();

    /// <summary> Absolute paths to .dmp / Report.wer files found on the system drive. </summary>
    public IReadOnlyList<string> MinidumpFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Taken in local time when the object is built, unless the initializer supplies the scan time.
    /// </summary>
    public DateTime ScanTimestamp { get; init; } = DateTime.Now;

    /// <summary>
    /// Healthy and any undefined value fall through to green.
    /// </summary>
    public string VerdictBadgeColor => VerdictLevel switch
    {
        InvestigationVerdictLevel.Critical => "#E5534B",
        InvestigationVerdictLevel.Warning => "#E5A93F",
        InvestigationVerdictLevel.Info => "#4DA3FF",
        _ => "#3FBF6F"
    };
}
