using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Abstraction over a hardware / telemetry source so the dashboard can swap backends
/// without changing UI code.
/// </summary>
public interface ISensorProvider
{
    string Name { get; }

    /// <summary>
    /// An empty list says nothing about why. SensorProviderState separates unavailable, disabled or
    /// failed sources.
    /// </summary>
    Task<IReadOnlyList<SensorReading>> ReadAsync(CancellationToken ct = default);
}
