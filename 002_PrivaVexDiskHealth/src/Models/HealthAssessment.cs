using PrivaVex.Core.Models;

namespace PrivaVex.DiskHealth.Models;

/// <summary>Composite health score for a disk.</summary>
public sealed record HealthAssessment(
    int? Score,
    HealthStatus Status,
    int? LifespanPercent,
    string LifespanBasis,
    IReadOnlyList<string> Reasons);
