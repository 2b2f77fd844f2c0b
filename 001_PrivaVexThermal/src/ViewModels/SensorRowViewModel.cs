using System.Globalization;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Mvvm;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;

namespace PrivaVex.Thermal.ViewModels;

/// <summary>
/// One row of the Monitor page's sensor table. The key and group are fixed when the row is
/// created; <see cref="Update"/> refreshes everything shown.
/// </summary>
public sealed class SensorRowViewModel : ViewModelBase
{
    private SensorReading _reading;
    private ResolvedSensorSettings? _settings;
    private SensorStatisticsEntry? _statistics;
    private SensorStatus _status = SensorStatus.Unknown;
    private TemperatureUnit _unit;

    /// <summary>Creates the row of <paramref name="reading"/>'s sensor.</summary>
    public SensorRowViewModel(SensorReading reading)
    {
        _reading = reading ?? throw new ArgumentNullException(nameof(reading));
        Key = SensorKey.For(reading);
        Group = SensorGroupClassifier.Classify(reading);
    }

    /// <summary>The stable sensor key (<c>Source|Label</c>).</summary>
    public string Key { get; }

    /// <summary>The table group of the row.</summary>
    public SensorGroup Group { get; }

    /// <summary>Sort order of the group: CPU, GPU, Disk, Other.</summary>
    public int GroupOrder => (int)Group;

    /// <summary>The group heading.</summary>
    public string GroupName => Group switch
    {
        SensorGroup.Cpu => "CPU",
        SensorGroup.Gpu => "GPU",
        SensorGroup.Disk => "Disk",
        _ => "Other",
    };

    /// <summary>The per-sensor name, or the sensor label.</summary>
    public string DisplayName => _settings?.DisplayName ?? _reading.Label;

    /// <summary>The source of the reading.</summary>
    public string Source => _reading.Source;

    /// <summary>The temperature in the display unit, or "unavailable".</summary>
    public string ValueText => TemperatureUnitFormatter.FormatValue(_reading.Celsius, _unit);

    /// <summary>The display unit, or a dash without a value.</summary>
    public string UnitText => TemperatureUnitFormatter.FormatUnit(_reading.Celsius, _unit);

    /// <summary>The status against this sensor's thresholds.</summary>
    public SensorStatus Status => _status;

    /// <summary>The status as text; "Disabled" for a disabled sensor.</summary>
    public string StatusText => _settings is { Enabled: false } ? "Disabled" : _status.ToString();

    /// <summary>The warning and critical thresholds in the display unit.</summary>
    public string ThresholdText => _settings is null
        ? string.Empty
        : TemperatureUnitFormatter.FormatValue(_settings.WarnC, _unit) + " / "
          + TemperatureUnitFormatter.FormatValue(_settings.CritC, _unit) + " " + TemperatureUnitFormatter.UnitLabel(_unit);

    /// <summary>True when the thresholds come from a per-sensor override.</summary>
    public bool HasOverride { get; private set; }

    /// <summary>The fan speed or duty, or a dash.</summary>
    public string FanText => _reading.FanText;

    /// <summary>The utilization percentage, or a dash.</summary>
    public string LoadText => _reading.UtilizationPercent is { } load
        ? load.ToString("0", CultureInfo.InvariantCulture) + " %"
        : "—";

    /// <summary>Why the sensor reads unavailable, or empty.</summary>
    public string ReasonText => _reading.ReasonText;

    /// <summary>Session minimum, or empty while statistics are hidden or missing.</summary>
    public string MinText => FormatStatistic(_statistics?.Minimum);

    /// <summary>Session maximum, or empty while statistics are hidden or missing.</summary>
    public string MaxText => FormatStatistic(_statistics?.Maximum);

    /// <summary>Session average, or empty while statistics are hidden or missing.</summary>
    public string AverageText => FormatStatistic(_statistics?.Average);

    /// <summary>True when the value changed since the previous display pass.</summary>
    public bool IsChanged { get; private set; }

    /// <summary>
    /// Shows <paramref name="reading"/> with its resolved settings, statistics (when
    /// <paramref name="showStatistics"/>) and highlight state in <paramref name="unit"/>.
    /// </summary>
    public void Update(
        SensorReading reading,
        ResolvedSensorSettings settings,
        SensorStatisticsEntry? statistics,
        bool showStatistics,
        bool changed,
        bool hasOverride,
        TemperatureUnit unit)
    {
        _reading = reading ?? throw new ArgumentNullException(nameof(reading));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _statistics = showStatistics ? statistics : null;
        _status = PerSensorSettingsResolver.Evaluate(reading, settings);
        _unit = unit;
        IsChanged = changed;
        HasOverride = hasOverride;
        // An empty name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    private string FormatStatistic(double? celsius) => celsius is null
        ? string.Empty
        : TemperatureUnitFormatter.FormatValue(celsius, _unit);
}
