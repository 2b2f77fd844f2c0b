using System;
using System.Collections.Generic;
using System.Globalization;
using PrivaVex.Core.Export;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Pure CSV and time formatting for live sensor sampling and session exports.
/// </summary>
public static class SensorLogCsvFormatter
{
    /// <summary>
    /// Used when a caller passes a null or empty separator.
    /// </summary>
    public const string DefaultSeparator = ",";
    /// <summary>
    /// This is applied with invariant culture in FormatTime, so the '-' and ':' separators come out
    /// as written under any user locale. No zone marker is added, so a timestamp is written as
    /// given, local or UTC.
    /// </summary>
    public const string DefaultTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Title strings for the long-format columns, in display order.</summary>
    public static readonly string[] LongHeaders = ["Time", "Sensor", "Source", "Value", "Unit", "Status"];

    /// <summary>Formats the long-format header row from <see cref="LongHeaders"/>.</summary>
    public static string FormatLongHeader(string separator = DefaultSeparator)
        => FormatRow(LongHeaders, separator);

    /// <summary>Formats one long-format data row; columns follow <see cref="LongHeaders"/> (Time, Sensor, Source, Value, Unit, Status).</summary>
    public static string FormatLongRow(SensorLogEntry entry, string separator = DefaultSeparator, string timeFormat = DefaultTimeFormat)
    {
        System.ArgumentNullException.ThrowIfNull(entry);
        // This field order must stay in step with LongHeaders, or values land under the wrong
        // titles.
        return FormatRow(
            [
                FormatTime(entry.Timestamp, timeFormat),
                entry.Label,
                entry.Source,
                entry.ValueText,
                entry.Unit,
                entry.Status,
            ],
            separator);
    }

    /// <summary>
    /// Builds the wide-format header row: <c>Time</c> plus one column per sensor.
    /// </summary>
    public static string FormatWideHeader(IEnumerable<string> sensorHeaders, string separator = DefaultSeparator)
    {
        System.ArgumentNullException.ThrowIfNull(sensorHeaders);
        // Time comes first so header columns line up with FormatWideRow, which also prepends the
        // timestamp.
        List<string> fields = new() { "Time" };
        fields.AddRange(sensorHeaders);
        return FormatRow(fields, separator);
    }

    /// <summary>Builds one wide-format data row: <c>Time</c> followed by values in the same order as the header.</summary>
    public static string FormatWideRow(DateTime timestamp, IEnumerable<string> values, string separator = DefaultSeparator,
        string timeFormat = DefaultTimeFormat)
    {
        System.ArgumentNullException.ThrowIfNull(values);
        List<string> fields = new() { FormatTime(timestamp, timeFormat) };
        fields.AddRange(values);
        return FormatRow(fields, separator);
    }

    /// <summary>
    /// Column title for wide format: <c>&lt;label&gt;|&lt;unit&gt;</c>, for example <c>GPU|°C</c>.
    /// </summary>
    public static string FormatWideColumnHeader(string sensorLabel, string unit)
        => (sensorLabel ?? string.Empty) + "|" + (unit ?? string.Empty);

    /// <summary>Formats a wall time for CSV rows, invariant culture.</summary>
    public static string FormatTime(DateTime timestamp, string timeFormat = DefaultTimeFormat)
        => timestamp.ToString(timeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Quoting and escaping of fields that contain the separator are left to CsvExporter.FormatRow.
    /// </summary>
    private static string FormatRow(IEnumerable<string> fields, string separator)
        => CsvExporter.FormatRow(fields, separator);
}
