using System;
using System.Collections.Generic;
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Resolves one sensor's effective settings from the configured per-sensor entries and the shared <see cref="TemperatureAlertOptions"/>, so every
/// consumer applies the same display names and thresholds without rebuilding the lookup itself. It is a thin facade over <see cref="ThresholdEvaluator.For"/>
/// joined with <see cref="PerSensorOptions"/> by <see cref="SensorKey.For(SensorReading)"/>.
/// </summary>
public static class PerSensorSettingsResolver
{
    /// <summary>
    /// The stable key of <paramref name="reading"/> — a convenience wrapper over <see cref="SensorKey.For(SensorReading)"/>.
    /// </summary>
    public static string KeyFor(SensorReading reading) => SensorKey.For(reading);

    /// <summary>
    /// Builds a key-addressed lookup from the configured entries. Later duplicates override earlier ones, and a null entry or one with an empty key is skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, PerSensorOptions> Index(IEnumerable<PerSensorOptions>? entries)
    {
        // Ordinal comparison makes keys case-sensitive, so "SMART|Composite" and "smart|composite"
        // are separate entries.
        Dictionary<string, PerSensorOptions> lookup = new(StringComparer.Ordinal);
        // A null list yields an empty lookup, so every sensor resolves to its defaults.
        if (entries == null)
        {
            return lookup;
        }
        foreach (PerSensorOptions entry in entries)
        {
            if (entry != null && !string.IsNullOrEmpty(entry.Key))
            {
                // Indexer assignment rather than Add, so a duplicate key replaces the earlier
                // entry instead of throwing.
                lookup[entry.Key] = entry;
            }
        }
        return lookup;
    }

    /// <summary>
    /// Resolves <paramref name="reading"/> against the configured per-sensor entries and the shared alert thresholds, index-building included. Prefer the
    /// pre-indexed overload when resolving many readings.
    /// </summary>
    public static ResolvedSensorSettings Resolve(SensorReading reading, SensorOptions sensors, TemperatureAlertOptions alert)
    {
        System.ArgumentNullException.ThrowIfNull(sensors);
        // The index is rebuilt on every call, which is why the pre-indexed overload is preferred
        // for batches.
        return Resolve(reading, Index(sensors.PerSensor), alert);
    }

    /// <summary>
    /// Resolves <paramref name="reading"/> against a pre-built <paramref name="perSensor"/> lookup (see <see cref="Index"/>) and the shared alert thresholds.
    /// </summary>
    /// <remarks>
    /// Per-sensor warn/crit thresholds are optional and independent: a sensor that configures only <c>WarnC</c> still picks up its device's <c>CritC</c> from
    /// <see cref="ThresholdEvaluator.For"/>, and the reverse.
    /// </remarks>
    public static ResolvedSensorSettings Resolve(SensorReading reading, IReadOnlyDictionary<string, PerSensorOptions> perSensor, TemperatureAlertOptions alert)
    {
        System.ArgumentNullException.ThrowIfNull(reading);
        System.ArgumentNullException.ThrowIfNull(perSensor);
        System.ArgumentNullException.ThrowIfNull(alert);
        string key = SensorKey.For(reading);
        // A missing key leaves entry null, and every field below then falls back: enabled,
        // visible, the reading's label and the device thresholds.
        perSensor.TryGetValue(key, out PerSensorOptions? entry);
        SensorThresholdOptions device = ThresholdEvaluator.For(reading.Category, alert);
        // A whitespace-only display name counts as unset and cannot blank out the label; a
        // non-blank name also implies entry is non-null.
        string displayName = string.IsNullOrWhiteSpace(entry?.DisplayName) ? reading.Label : entry!.DisplayName!;
        return new ResolvedSensorSettings(
            key,
            entry?.Enabled ?? true,
            entry?.Visible ?? true,
            displayName,
            entry?.WarnC ?? device.WarnC,
            entry?.CritC ?? device.CritC);
    }

    /// <summary>
    /// Resolves the settings of <paramref name="reading"/> and evaluates it against them.
    /// </summary>
    public static SensorStatus Evaluate(SensorReading reading, SensorOptions sensors, TemperatureAlertOptions alert)
        => Evaluate(reading, Resolve(reading, sensors, alert));

    /// <summary>
    /// Evaluates <paramref name="reading"/> against already resolved <paramref name="settings"/>; a disabled sensor is <see cref="SensorStatus.Unknown"/>.
    /// </summary>
    public static SensorStatus Evaluate(SensorReading reading, ResolvedSensorSettings settings)
    {
        System.ArgumentNullException.ThrowIfNull(reading);
        System.ArgumentNullException.ThrowIfNull(settings);
        // A disabled sensor returns before any threshold check, so it never reports warning or
        // critical.
        if (!settings.Enabled)
        {
            return SensorStatus.Unknown;
        }
        return ThresholdEvaluator.Evaluate(reading.Celsius, settings.WarnC, settings.CritC);
    }
}
