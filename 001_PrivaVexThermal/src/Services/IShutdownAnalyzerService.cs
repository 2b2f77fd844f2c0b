using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Correlates Windows Event Log and disk-state signals into a shutdown / BSOD investigation
/// report so a technician can tell thermal trips, dirty power cuts, and blue screens apart.
/// </summary>
public interface IShutdownAnalyzerService
{
    /// <summary>
    /// daysBack is the event-history window, 30 when omitted. The report carries the scanned span
    /// in DaysScanned.
    /// </summary>
    Task<ShutdownInvestigationReport> AnalyzeAsync(
        int daysBack = 30,
        CancellationToken ct = default);
}
