/*
 * Holds one NVMe health snapshot and turns its raw counters into display text. The positional
 * parameters carry the core readings, and init-only properties add further counters and per-sensor
 * temperatures. The CriticalWarning byte is the only source for the warning booleans and the flag
 * list, each decoded through NvmeCriticalWarning. A null value means the reading was not obtained,
 * and the count and data-size texts show it as "-".
 */
namespace PrivaVex.DiskHealth.Models;

public sealed record NvmeSmartData(
    bool IsAvailable,
    byte CriticalWarning,
    double? TemperatureCelsius,
    byte? AvailableSpare,
    byte? AvailableSpareThreshold,
    byte? PercentageUsed,
    long? PowerOnHours,
    ulong? MediaErrors,
    ulong? UnsafeShutdowns)
{
    /// <summary>
    /// Evaluated as int: 512000 bytes per data unit, so no overflow.
    /// </summary>
    public const long DataUnitBytes = 512 * 1000;

    public IReadOnlyList<string> CriticalWarningFlags =>
        NvmeCriticalWarning.Describe(CriticalWarning);

    /// <summary>
    /// Any nonzero bit counts, including bits that none of the named properties below test.
    /// </summary>
    public bool HasCriticalWarnings => CriticalWarning is not 0;
    public bool AvailableSpareBelowThreshold =>
        NvmeCriticalWarning.IsSet(CriticalWarning, NvmeCriticalWarning.AvailableSpareBelowThreshold);
    public bool TemperatureThresholdExceeded =>
        NvmeCriticalWarning.IsSet(CriticalWarning, NvmeCriticalWarning.TemperatureThreshold);
    public bool DegradedReliability =>
        NvmeCriticalWarning.IsSet(CriticalWarning, NvmeCriticalWarning.DegradedReliability);
    public bool ReadOnlyMode =>
        NvmeCriticalWarning.IsSet(CriticalWarning, NvmeCriticalWarning.ReadOnlyMode);
    public bool VolatileMemoryBackupFailed =>
        NvmeCriticalWarning.IsSet(CriticalWarning, NvmeCriticalWarning.VolatileMemoryBackupFailed);

    public ulong? DataUnitsRead { get; init; }
    public ulong? DataUnitsWritten { get; init; }
    public ulong? HostReadCommands { get; init; }
    public ulong? HostWriteCommands { get; init; }
    public ulong? ControllerBusyMinutes { get; init; }
    public ulong? PowerCycles { get; init; }
    public ulong? ErrorInformationLogEntries { get; init; }
    public uint? WarningCompositeTemperatureMinutes { get; init; }
    public uint? CriticalCompositeTemperatureMinutes { get; init; }
    /// <summary>
    /// Defaults to empty, so the sensor text is "-" when no sensors were set.
    /// </summary>
    public IReadOnlyList<NvmeTemperatureSensor> SensorTemperatures { get; init; } =
        Array.Empty<NvmeTemperatureSensor>();

    public bool HasSensorTemperatures => SensorTemperatures.Count > 0;
    public string DataWrittenText => FormatDataUnits(DataUnitsWritten);
    public string DataReadText => FormatDataUnits(DataUnitsRead);
    public string PowerCyclesText => FormatCount(PowerCycles);
    public string ErrorLogEntriesText => FormatCount(ErrorInformationLogEntries);
    public string UnsafeShutdownsText => FormatCount(UnsafeShutdowns);
    public string CriticalWarningText =>
        HasCriticalWarnings ? string.Join("; ", CriticalWarningFlags) : "None";
    public string SensorTemperaturesText => SensorTemperatures.Count == 0
        ? "-"
        : string.Join(", ", SensorTemperatures.Select(static t => t.Text));

    private static string FormatCount(ulong? value) =>
        value is { } v ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-";

    private static string FormatDataUnits(ulong? units)
    {
        if (units is not { } value)
        {
            return "-";
        }

        // Multiplying in double keeps large unit counts from wrapping. For example, 2,000,000
        // units is 1.024e12 bytes, which is 953.67 after three divisions by 1024, giving "953.7
        // GB". 4,000,000 units reaches 1907.35, which is 1024 or more, so it becomes "1.86 TB".
        var gib = value * (double)DataUnitBytes / 1024 / 1024 / 1024;
        return gib < 1024
            ? $"{gib.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} GB"
            : $"{(gib / 1024).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} TB";
    }
}

/// <summary>
/// Text gives, for example, Index 1 at 38.0 as "Sensor 1: 38 °C".
/// </summary>
public sealed record NvmeTemperatureSensor(int Index, double Celsius)
{
    public string Text =>
        $"Sensor {Index.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {Celsius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} °C";
}
