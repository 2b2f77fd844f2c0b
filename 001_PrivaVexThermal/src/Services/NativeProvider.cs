using PrivaVex.Core.Native;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Driver-free sensors: the CPU temperature from the ACPI thermal zones (WMI) with the processor
/// load from <c>GetSystemTimes</c>, and Intel GPU temperatures through the Intel Graphics Control
/// Library. The load is the change between two reads, so the first read after construction
/// carries none.
/// </summary>
public sealed class NativeProvider : ISensorProvider, IDisposable
{
    private const string NoThermalZoneReason =
        "This firmware exposes no ACPI thermal zone. Per-core and package CPU temperatures come from the MSR/DTS registers, " +
        "which only a signed kernel driver can read (for example the LibreHardwareMonitor driver). Enable the LibreHardwareMonitor " +
        "option in Settings > Sensors to try it.";

    /// <summary>Serializes reads and Dispose, so the IGCL handle is never closed mid-read.</summary>
    private readonly object _gate = new();
    private readonly IgclApi _igcl = new();
    private (long Idle, long Kernel, long User)? _previousTimes;
    private bool _disposed;

    /// <inheritdoc />
    public string Name => "Native";

    /// <inheritdoc />
    public Task<IReadOnlyList<SensorReading>> ReadAsync(CancellationToken ct = default)
    {
        return Task.Run(Read, ct);
    }

    private IReadOnlyList<SensorReading> Read()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return Array.Empty<SensorReading>();
            }

            var timestamp = DateTime.Now;
            double? cpu = WmiThermalZoneReader.TryReadCpuCelsius(out _);
            var readings = new List<SensorReading>
            {
                new()
                {
                    Source = "WMI",
                    Label = "CPU",
                    Category = SensorCategory.Cpu,
                    Celsius = cpu,
                    UtilizationPercent = SampleCpuLoad(),
                    Timestamp = timestamp,
                    UnavailableReason = cpu is null ? NoThermalZoneReason : null,
                },
            };

            foreach (var gpu in _igcl.ReadGpus())
            {
                readings.Add(new SensorReading
                {
                    Source = gpu.Vendor,
                    Label = gpu.Name,
                    Category = SensorCategory.Gpu,
                    Celsius = gpu.TemperatureCelsius,
                    FanPercent = gpu.FanPercent,
                    UtilizationPercent = gpu.UtilizationPercent,
                    Timestamp = timestamp,
                    UnavailableReason = gpu.UnavailableReason,
                });
            }

            return readings;
        }
    }

    /// <summary>The load since the previous read, or null on the first read or when GetSystemTimes fails.</summary>
    private double? SampleCpuLoad()
    {
        try
        {
            if (!NativeMethods.TryGetSystemTimes(out long idle, out long kernel, out long user))
            {
                return null;
            }

            var previous = _previousTimes;
            _previousTimes = (idle, kernel, user);
            return previous is { } p
                ? CpuUtilizationCalculator.Compute(p.Idle, p.Kernel, p.User, idle, kernel, user)
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Closes the IGCL handle; safe to call more than once.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _igcl.Dispose();
        }
    }
}
