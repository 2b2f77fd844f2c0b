namespace PrivaVex.Thermal.Models;

/// <summary>
/// The outcome of one health benchmark: the 0-100 score with its grade, the four audited areas
/// and the customer and technician reports built from them.
/// </summary>
public sealed class HealthBenchmarkReport
{
    /// <summary>The overall PC health score, 5 to 100.</summary>
    public int OverallScore { get; init; }

    /// <summary>The grade text for the score, such as "Good (B)".</summary>
    public string HealthGrade { get; init; } = string.Empty;

    /// <summary>The hex colour of the grade, such as "#16A34A".</summary>
    public string GradeColor { get; init; } = string.Empty;

    /// <summary>Local time the benchmark finished.</summary>
    public DateTime Timestamp { get; init; }

    /// <summary>The battery audit.</summary>
    public BatteryBenchmarkResult Battery { get; init; } = new();

    /// <summary>One entry per drive SMART reported.</summary>
    public IReadOnlyList<DiskBenchmarkResult> Disks { get; init; } = [];

    /// <summary>The thermal zone audit.</summary>
    public ThermalBenchmarkResult Thermals { get; init; } = new();

    /// <summary>The shutdown and bugcheck audit.</summary>
    public StabilityBenchmarkResult Stability { get; init; } = new();

    /// <summary>Plain-English summary for the customer's service receipt.</summary>
    public string CustomerSummary { get; init; } = string.Empty;

    /// <summary>Detailed telemetry report for the technician.</summary>
    public string TechnicalReport { get; init; } = string.Empty;
}

/// <summary>Battery wear as read from WMI.</summary>
public sealed class BatteryBenchmarkResult
{
    /// <summary>True when a battery was found.</summary>
    public bool HasBattery { get; init; }

    /// <summary>The battery's device name.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>Design capacity in mWh, when read.</summary>
    public double? DesignedCapacityMwh { get; init; }

    /// <summary>Full-charge capacity in mWh, when read.</summary>
    public double? FullChargeCapacityMwh { get; init; }

    /// <summary>Capacity lost against the design, in percent, when both capacities were read.</summary>
    public double? WearPercent { get; init; }

    /// <summary>Current charge in percent, from the Win32_Battery fallback.</summary>
    public int? CurrentChargePercent { get; init; }

    /// <summary>Wear grade, such as "Healthy".</summary>
    public string HealthGrade { get; init; } = string.Empty;

    /// <summary>Where the battery data came from, or why there is none.</summary>
    public string Status { get; init; } = string.Empty;
}

/// <summary>One drive's SMART health as reported by the disk health service.</summary>
public sealed class DiskBenchmarkResult
{
    /// <summary>The drive's display name.</summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>The bus type name, such as "NVMe".</summary>
    public string BusType { get; init; } = string.Empty;

    /// <summary>Capacity in bytes.</summary>
    public long CapacityBytes { get; init; }

    /// <summary>SMART health score 0-100, when one could be given.</summary>
    public int? HealthScore { get; init; }

    /// <summary>The health status name, as written by HealthStatus.ToString().</summary>
    public string HealthStatus { get; init; } = string.Empty;

    /// <summary>Remaining lifespan in percent, when known.</summary>
    public int? LifespanPercent { get; init; }

    /// <summary>Drive temperature, when read.</summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>The reasons that lowered the drive's health.</summary>
    public IReadOnlyList<string> Issues { get; init; } = [];
}

/// <summary>Peak temperature over the thermal zones read.</summary>
public sealed class ThermalBenchmarkResult
{
    /// <summary>Highest reading in °C; 0 when no sensor reported.</summary>
    public double CurrentMaxCelsius { get; init; }

    /// <summary>State for the peak, such as "Normal".</summary>
    public string ThermalState { get; init; } = string.Empty;

    /// <summary>How many readings were taken.</summary>
    public int SensorsEvaluated { get; init; }

    /// <summary>One "name: value" line per reading.</summary>
    public IReadOnlyList<string> SensorReadings { get; init; } = [];

    /// <summary>True at 85 °C or more.</summary>
    public bool HasThermalThrottlingRisk { get; init; }
}

/// <summary>Unexpected shutdowns and bugchecks over the scanned days.</summary>
public sealed class StabilityBenchmarkResult
{
    /// <summary>Days of event log scanned.</summary>
    public int DaysEvaluated { get; init; }

    /// <summary>All unexpected shutdown incidents.</summary>
    public int TotalDirtyEvents { get; init; }

    /// <summary>Bugcheck (BSOD) incidents.</summary>
    public int BsodCount { get; init; }

    /// <summary>Power-loss incidents.</summary>
    public int PowerCutCount { get; init; }

    /// <summary>Thermal trip incidents.</summary>
    public int ThermalTripCount { get; init; }

    /// <summary>Hardware (WHEA) error incidents.</summary>
    public int HardwareErrorCount { get; init; }

    /// <summary>The shutdown investigation's headline verdict.</summary>
    public string StabilityVerdict { get; init; } = string.Empty;
}
