using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrivaVex.Core.Export;

/// <summary>
/// Shared CSV writing (RFC 4180): a field holding the separator, a quote or a line break is
/// wrapped in quotes, with quotes doubled. Files are UTF-8 with a byte order mark, so
/// spreadsheet programs read symbols such as °C correctly, and lines end in CRLF.
/// </summary>
public static class CsvExporter
{
    private const string DefaultSeparator = ",";
    private const string LineEnd = "\r\n";

    /// <summary>
    /// Joins the fields into one line without a line ending. A null field is written empty;
    /// a null or empty separator means a comma.
    /// </summary>
    public static string FormatRow(IEnumerable<string?> fields, string? separator = DefaultSeparator)
    {
        ArgumentNullException.ThrowIfNull(fields);
        string sep = string.IsNullOrEmpty(separator) ? DefaultSeparator : separator;
        return string.Join(sep, fields.Select(field => Escape(field, sep)));
    }

    /// <summary>Writes a header line, then one line per row.</summary>
    public static void Write(string path, IEnumerable<string> headers, IEnumerable<IEnumerable<string?>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        WriteLines(path, headers, rows.Select(row => FormatRow(row)));
    }

    /// <summary>
    /// Writes a header line, then one line per item with a column per getter. Headers and
    /// getters must be in the same order.
    /// </summary>
    public static void Write<T>(string path, IEnumerable<string> headers, IEnumerable<T> items, IReadOnlyList<Func<T, string?>> getters)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(getters);
        WriteLines(path, headers, items.Select(item => FormatRow(getters.Select(getter => getter(item)))));
    }

    private static void WriteLines(string path, IEnumerable<string> headers, IEnumerable<string> lines)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(headers);

        using var writer = new StreamWriter(path, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        writer.Write(FormatRow(headers));
        writer.Write(LineEnd);
        foreach (string line in lines)
        {
            writer.Write(line);
            writer.Write(LineEnd);
        }
    }

    private static string Escape(string? field, string separator)
    {
        if (string.IsNullOrEmpty(field))
        {
            return string.Empty;
        }

        bool needsQuotes = field.Contains(separator, StringComparison.Ordinal)
            || field.Contains('"')
            || field.Contains('\r')
            || field.Contains('\n');
        return needsQuotes ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
    }
}
