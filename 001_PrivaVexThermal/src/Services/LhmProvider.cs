/*
 * Collects temperature readings from LibreHardwareMonitor's Computer, which the constructor opens
 * with only CPU, GPU and storage hardware enabled. ReadAsync runs Read on the thread pool, and
 * because Read and Dispose share one lock, reads never overlap each other or the close. Collect
 * refreshes each hardware item and then walks its sub-hardware recursively. Storage gives one
 * reading per drive, and other hardware gives one reading per in-range temperature sensor.
 * LastError is cleared at the start of each read, but an update failure is recorded at most once
 * per instance.
 */
using PrivaVex.Core.Diagnostics;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// The production temperature backend: LibreHardwareMonitorLib reading CPU, GPU and
/// storage sensors. Owns a Computer instance that must stay alive (and be updated
/// repeatedly) for readings to be meaningful.
/// </summary>
public sealed class LhmProvider : ISensorProvider, ISectionErrorSource, IDisposable
{
    /// <summary>
    /// Serializes Read and Dispose; Dispose waits for a read in progress to finish before it closes
    /// the Computer.
    /// </summary>
    private readonly object _gate = new();
    private LibreHardwareMonitor.Hardware.Computer? _computer;
    private bool _disposed;
    /// <summary>
    /// Set on the first Update failure and never reset, so later failures are skipped without
    /// recording an error.
    /// </summary>
    private bool _updateFailureReported;

    public LhmProvider()
    {
        _computer = new LibreHardwareMonitor.Hardware.Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsStorageEnabled = true,
            IsMotherboardEnabled = false,
            IsControllerEnabled = false,
            IsMemoryEnabled = false,
            IsNetworkEnabled = false,
            IsBatteryEnabled = false,
            IsPsuEnabled = false,
            IsPowerMonitorEnabled = false,
        };
        // Open must succeed before Hardware is enumerated; an exception here escapes the
        // constructor.
        _computer.Open();
    }

    public string Name => "LHM";

    public SectionError? LastError { get; private set; }

    public Task<IReadOnlyList<SensorReading>> ReadAsync(CancellationToken ct = default)
    {
        // Passing ct to Task.Run cancels the task if the token is already set before it starts;
        // cancellation during Read surfaces as OperationCanceledException.
        return Task.Run(() => Read(ct), ct);
    }

    private IReadOnlyList<SensorReading> Read(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return Array.Empty<SensorReading>();
            }

            LastError = null;
            var readings = new List<SensorReading>();
            // One timestamp is used for the whole pass, so all readings from one read line up.
            var timestamp = DateTime.Now;

            foreach (var hardware in _computer!.Hardware)
            {
                // Cancellation is checked only between top-level hardware items, not inside the
                // recursion.
                ct.ThrowIfCancellationRequested();
                Collect(hardware, readings, timestamp);
            }

            return readings;
        }
    }

    private void Collect(LibreHardwareMonitor.Hardware.IHardware hardware, List<SensorReading> readings, DateTime timestamp)
    {
        // Update() also refreshes children of some hardware types, but walking
        // SubHardware explicitly covers the rest. A refresh can fail mid-read (a driver
        // unloading while LHM polls it): that must not throw the whole reading away, and
        // the first such failure is recorded once.
        try
        {
            // If Update throws, this item and its sub-hardware produce no readings, but the rest
            // of the pass continues.
            hardware.Update();
        }
        catch (Exception ex)
        {
            if (!_updateFailureReported)
            {
                _updateFailureReported = true;
                if (LastError is null)
                {
                    LastError = ErrorHandler.Handle("Monitor", ex, "LibreHardwareMonitor could not update its sensors.");
                }
            }
            return;
        }

        var category = MapCategory(hardware.HardwareType);
        int? fan = null;

        // The first fan sensor with a value is truncated to an int and attached to every reading
        // of this hardware item; for example, 1234.9 becomes 1234.
        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Fan && sensor.Value.HasValue)
            {
                fan = (int)sensor.Value.Value;
                break;
            }
        }

        // Dual-actuator drives expose "Temperature 1" / "Temperature 2" instead of a
        // single "Temperature"; use the first composite value to avoid doubling up.
        if (hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Storage)
        {
            LibreHardwareMonitor.Hardware.ISensor? composite = null;
            // A sensor named exactly Temperature, or one whose name contains Composite, wins at
            // once; otherwise the first in-range temperature is kept. For example, Temperature 1
            // at 40 and Temperature 2 at 42 give 40.
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature || !sensor.Value.HasValue)
                {
                    continue;
                }

                // Values from -20 to 150 inclusive are kept.
                if (sensor.Value.Value is < -20f or > 150f)
                {
                    continue;
                }

                if (sensor.Name.Equals("Temperature", StringComparison.OrdinalIgnoreCase) ||
                    sensor.Name.Contains("Composite", StringComparison.OrdinalIgnoreCase))
                {
                    composite = sensor;
                    break;
                }

                composite ??= sensor;
            }

            if (composite is not null && composite.Value.HasValue)
            {
                // Storage readings use the drive name alone as the label and are always
                // categorized as Disk.
                readings.Add(new SensorReading
                {
                    Source = Name,
                    Label = hardware.Name,
                    Category = SensorCategory.Disk,
                    Celsius = composite.Value.Value,
                    FanRpm = fan,
                    Timestamp = timestamp,
                });
            }
        }
        else
        {
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature || !sensor.Value.HasValue)
                {
                    continue;
                }

                // Skip absurd values some sensors report before they stabilise.
                if (sensor.Value.Value is < -20f or > 150f)
                {
                    continue;
                }

                // The label joins the hardware and sensor names, so several sensors on one device
                // stay distinct.
                readings.Add(new SensorReading
                {
                    Source = Name,
                    Label = hardware.Name + " - " + sensor.Name,
                    Category = category,
                    Celsius = sensor.Value.Value,
                    FanRpm = fan,
                    Timestamp = timestamp,
                });
            }
        }

        // Sub-hardware is visited after this item's own sensors, using the same timestamp.
        foreach (var sub in hardware.SubHardware)
        {
            Collect(sub, readings, timestamp);
        }
    }

    /// <summary>
    /// Any type not listed, including sub-hardware types, maps to Other.
    /// </summary>
    private static SensorCategory MapCategory(LibreHardwareMonitor.Hardware.HardwareType type)
    {
        return type switch
        {
            LibreHardwareMonitor.Hardware.HardwareType.Cpu => SensorCategory.Cpu,
            LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia => SensorCategory.Gpu,
            LibreHardwareMonitor.Hardware.HardwareType.GpuAmd => SensorCategory.Gpu,
            LibreHardwareMonitor.Hardware.HardwareType.GpuIntel => SensorCategory.Gpu,
            LibreHardwareMonitor.Hardware.HardwareType.Storage => SensorCategory.Disk,
            _ => SensorCategory.Other,
        };
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                // A failed Close is logged but not stored in LastError; _disposed is already set,
                // so Read returns an empty list either way.
                _computer!.Close();
            }
            catch (Exception ex)
            {
                ErrorHandler.Handle("Monitor", ex, "LibreHardwareMonitor could not be closed cleanly.");
            }
        }
    }
}
