using System.Globalization;
using System.Text;
using PrivaVex.Core.Export;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Renders a <see cref="DiskInfo"/> as a plain-text report or as CSV rows for its SMART attributes.
/// Pure and side-effect free: the caller owns the file-save dialog and the actual write.
/// <para>
/// Every line is built with <see cref="CultureInfo.InvariantCulture"/> so a report written on one PC reads
/// the same wherever it is opened. The attribute table lays columns out with fixed-width padding so values
/// line up down the page.
/// </para>
/// </summary>
public static class SmartReportFormatter
{
    /// <summary>Placeholder for a fact that could not be determined.</summary>
    public const string UnavailableText = "unavailable";

    /// <summary>
    /// Builds the plain-text report: identity, health, lifespan, temperature, power-on hours, then every
    /// SMART attribute decoded into fixed-width columns.
    /// </summary>
    /// <param name="disk">The disk to report on.</param>
    /// <param name="generatedAt">Stamped as "Generated"; defaults to now. Injected so tests stay deterministic.</param>
    public static string FormatReport(DiskInfo disk, DateTime? generatedAt = null)
    {
        ArgumentNullException.ThrowIfNull(disk);

        // The stamp is in local time but formatted with the invariant culture, so it is always a
        // sortable 24-hour "yyyy-MM-dd HH:mm:ss" string whatever the PC's regional settings are.
        var when = (generatedAt ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.AppendLine("OBLAVIO Toolkit - Disk Health Report");
        sb.AppendLine("Generated: " + when);
        sb.AppendLine();
        sb.AppendLine("Disk " + disk.DiskNumber.ToString(CultureInfo.InvariantCulture));
        AppendField(sb, "Model", TextOrUnavailable(disk.Model));
        AppendField(sb, "Serial", TextOrUnavailable(disk.Serial));
        AppendField(sb, "Firmware", TextOrUnavailable(disk.Firmware));
        AppendField(sb, "Bus", disk.BusTypeText);
        AppendField(sb, "Media", disk.MediaTypeText);
        // A zero or negative byte count means the size was never read, so it prints as unavailable
        // rather than as a zero-size disk.
        AppendField(sb, "Capacity", disk.CapacityBytes > 0 ? disk.CapacityText : UnavailableText);
        AppendField(sb, "Volumes", disk.VolumeText);
        AppendField(sb, "Device path", TextOrUnavailable(disk.DevicePath));
        AppendField(sb, "Health", DescribeHealth(disk));
        AppendField(sb, "Remaining life", DescribeLifespan(disk));
        AppendField(sb, "Temperature", DescribeTemperature(disk));
        AppendField(sb, "Power-on hours", disk.PowerOnHours is { } hours
            ? hours.ToString(CultureInfo.InvariantCulture) + " h"
            : UnavailableText);
        // The note the scorer recorded for the power-on-hours rule, when there is one.
        AppendField(sb, "Power-on hours rule", TextOrUnavailable(disk.PowerOnHoursRuleNote));
        AppendField(sb, "SMART support", disk.SmartSupportText);
        // Tells the reader whether any SMART fact here is real data or the scorer's no-data fallback,
        // without having to count attribute rows.
        AppendField(sb, "SMART data read", disk.SmartAvailable ? "yes" : "no");
        // The null-forgiving operator below depends on this guard.
        if (disk.HasUnavailableReason)
        {
            AppendField(sb, "SMART unavailable reason", disk.UnavailableReason!);
        }

        if (disk.HasHealthReasons)
        {
            sb.AppendLine("Health reasons:");
            foreach (var reason in disk.HealthReasons)
            {
                sb.AppendLine("  - " + reason);
            }
        }
        else
        {
            sb.AppendLine("Health reasons: (none)");
        }

        sb.AppendLine();
        // The rule has a fixed length and does not grow with the name column.
        sb.AppendLine("-- S.M.A.R.T. attributes " + new string('-', 42));

        if (!disk.HasAttributes)
        {
            sb.AppendLine("No SMART attributes were decoded.");
        }
        else
        {
            // One width for the name column across the whole table so values line up down the page.
            var nameWidth = 16;
            foreach (var attribute in disk.Attributes)
            {
                nameWidth = Math.Max(nameWidth, (attribute.Name ?? string.Empty).Length);
            }

            // These widths must match the row widths below one for one, or the headings drift off
            // their columns.
            sb.AppendLine(
                "ID".PadRight(7) +
                "Name".PadRight(nameWidth + 2) +
                "Current".PadLeft(8) +
                "Worst".PadLeft(7) +
                "Threshold".PadLeft(11) +
                "Raw".PadLeft(12) +
                "  Status");

            foreach (var attribute in disk.Attributes)
            {
                // PadLeft and PadRight never truncate, so a raw value wider than 12 characters
                // pushes the Status column to the right on that row only.
                sb.AppendLine(
                    attribute.IdText.PadRight(7) +
                    (attribute.Name ?? string.Empty).PadRight(nameWidth + 2) +
                    attribute.Current.ToString(CultureInfo.InvariantCulture).PadLeft(8) +
                    attribute.Worst.ToString(CultureInfo.InvariantCulture).PadLeft(7) +
                    attribute.Threshold.ToString(CultureInfo.InvariantCulture).PadLeft(11) +
                    attribute.RawText.PadLeft(12) +
                    "  " + attribute.StatusText);
            }
        }

        return sb.ToString();
    }

    /// <summary>The exact columns the attribute CSV carries, so a downstream program can rely on the shape.</summary>
    public static readonly IReadOnlyList<string> AttributeCsvHeaders = new[]
    {
        "Id", "Name", "Current", "Worst", "Threshold", "Raw", "Status",
    };

    /// <summary>The SMART attributes as CSV rows (without header), one per attribute, in drive order.</summary>
    public static IReadOnlyList<string[]> AttributeCsvRows(DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);

        // The list is presized to the attribute count. An empty attribute list gives an empty row
        // list, not null.
        var rows = new List<string[]>(disk.Attributes.Count);
        foreach (var attribute in disk.Attributes)
        {
            rows.Add(new[]
            {
                attribute.IdText,
                attribute.Name ?? string.Empty,
                attribute.Current.ToString(CultureInfo.InvariantCulture),
                attribute.Worst.ToString(CultureInfo.InvariantCulture),
                attribute.Threshold.ToString(CultureInfo.InvariantCulture),
                attribute.RawText,
                attribute.StatusText,
            });
        }

        return rows;
    }

    /// <summary>
    /// Headers-then-rows CSV for the SMART attributes, with standard escaping. A drive with no decoded
    /// attributes still yields a valid file carrying just the header line.
    /// </summary>
    public static string FormatAttributeCsv(DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);

        var sb = new StringBuilder();
        // The header line is always written, and every line, including the last row, ends in CRLF.
        sb.Append(CsvExporter.FormatRow(AttributeCsvHeaders));
        sb.Append("\r\n");
        foreach (var row in AttributeCsvRows(disk))
        {
            sb.Append(CsvExporter.FormatRow(row));
            sb.Append("\r\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the attribute CSV through the toolkit's shared <see cref="CsvExporter.Write"/>.
    /// </summary>
    public static void WriteAttributeCsv(string path, DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);

        // This uses the same headers and rows as FormatAttributeCsv, so the saved file and the
        // in-memory text carry identical columns.
        CsvExporter.Write(path, AttributeCsvHeaders, AttributeCsvRows(disk));
    }

    /// <summary>
    /// "disk2-smart.csv" - the physical disk number is the stable part, so a technician who opens several
    /// disks gets recognisable filenames in their working folder.
    /// </summary>
    public static string SuggestedFileName(DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);

        return "disk" + disk.DiskNumber.ToString(CultureInfo.InvariantCulture) + "-smart.csv";
    }

    private static void AppendField(StringBuilder builder, string label, string value)
    {
        // Values start at column 22 only when the label is shorter than 22 characters. A longer
        // label runs straight into its value.
        builder.Append(label.PadRight(22));
        builder.AppendLine(value);
    }

    private static string TextOrUnavailable(string? value)
    {
        // Whitespace-only text counts as missing, and real values are trimmed before printing.
        return string.IsNullOrWhiteSpace(value) ? UnavailableText : value.Trim();
    }

    private static string DescribeHealth(DiskInfo disk)
    {
        // The status prints as its enum name, followed by the score out of 100 when the scorer
        // produced one, e.g. "Good (92 / 100)".
        var status = disk.Health.ToString();
        return disk.HealthScore is { } score
            ? status + " (" + score.ToString(CultureInfo.InvariantCulture) + " / 100)"
            : status + " (score unavailable)";
    }

    private static string DescribeLifespan(DiskInfo disk)
    {
        if (disk.LifespanPercent is not { } life)
        {
            return UnavailableText;
        }

        // A blank basis is dropped, so the output reads "87%" rather than "87% ()".
        var basis = string.IsNullOrWhiteSpace(disk.LifespanBasis) ? null : disk.LifespanBasis;
        return life.ToString(CultureInfo.InvariantCulture) + "%" + (basis is null ? string.Empty : " (" + basis + ")");
    }

    private static string DescribeTemperature(DiskInfo disk)
    {
        if (disk.TemperatureCelsius is not { } celsius)
        {
            return UnavailableText;
        }

        // "0.#" keeps at most one decimal and drops a trailing zero, e.g. 41.0 prints as "41 °C"
        // and 38.6 as "38.6 °C".
        return celsius.ToString("0.#", CultureInfo.InvariantCulture) + " °C" +
               (string.IsNullOrWhiteSpace(disk.TemperatureSource) ? string.Empty : " (source: " + disk.TemperatureSource + ")");
    }
}
