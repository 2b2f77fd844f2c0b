using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Thread-safe CSV sink for live sensor sampling. Unlike <see cref="SensorLogBuffer"/> (bounded RAM), this owns one growable file and writes every poll in
/// the configured layout.
/// </summary>
/// <remarks>
/// <para>
/// <b>Layouts.</b> <see cref="TemperatureLogFormat.Long"/> writes <c>Time,Sensor,Source,Value,Unit,Status</c>: one row per reading per poll.
/// Wide columns are <c>&lt;Label&gt;|&lt;Unit&gt;</c>, and wide cells carry the raw <see cref="SensorLogEntry.ValueText"/>.
/// </para>
/// <para>
/// <b>Wide columns and sensor churn.</b> Columns are created on the first write after <see cref="Start"/>, keyed by <see cref="SensorKey"/>
/// (<c>Source|Label</c>). If a later poll reports a sensor that was not present at the first write, that value is omitted rather than rewriting the header
/// mid-file; a sensor that disappears leaves an empty cell.
/// </para>
/// <para>
/// The long-format header row is written once per file, before the first data rows.
/// </para>
/// </remarks>
public sealed class SensorFileLogger : IDisposable
{
    private readonly string _directory;
    private readonly TemperatureLogFormat _format;
    private readonly string _separator;
    private readonly string _timeFormat;
    private readonly int _maxDurationSeconds;
    private readonly object _gate = new();

    private StreamWriter? _writer;
    private bool _longHeaderWritten;
    private List<string>? _wideKeys;
    private List<string>? _wideHeaders;

    /// <summary>
    /// Creates a logger that will write <paramref name="fileName"/> under <paramref name="directory"/> when <see cref="Start"/> is called.
    /// </summary>
    /// <param name="directory">Directory to create if missing; blank falls back to the current directory.</param>
    /// <param name="fileName">Target file name, for example "<c>PrivaVex.Stats_20260514_143012.csv</c>".</param>
    /// <param name="format">Long or wide column layout.</param>
    /// <param name="separator">CSV field separator; blank falls back to a comma.</param>
    /// <param name="timeFormat">Timestamp format (invariant culture); blank falls back to <c>yyyy-MM-dd HH:mm:ss</c>.</param>
    /// <param name="maxDurationSeconds">Automatic stop after this many seconds; 0 means no duration limit.</param>
    public SensorFileLogger(
        string directory,
        string fileName,
        TemperatureLogFormat format,
        string separator,
        string timeFormat,
        int maxDurationSeconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // "." is relative to the process working directory, so a blank directory puts the file
        // wherever the process was started.
        _directory = string.IsNullOrWhiteSpace(directory) ? "." : directory;
        FilePath = Path.Combine(_directory, fileName);
        _format = format;
        // Only null or empty falls back, so a single space or tab separator is kept as given.
        _separator = string.IsNullOrEmpty(separator) ? SensorLogCsvFormatter.DefaultSeparator : separator;
        _timeFormat = string.IsNullOrEmpty(timeFormat) ? SensorLogCsvFormatter.DefaultTimeFormat : timeFormat;
        _maxDurationSeconds = maxDurationSeconds;
    }

    /// <summary>The full path of the session file.</summary>
    public string FilePath { get; }

    /// <summary>True when the logger is recording the current session.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>UTC time of the last successful <see cref="Start"/>, used for the duration limit.</summary>
    public DateTime? StartedUtc { get; private set; }

    /// <summary>The configured duration limit; 0 when unlimited.</summary>
    public int MaxDurationSeconds => _maxDurationSeconds;

    /// <summary>
    /// Opens a new file (replacing any previous file at the same path) and resets the wide-column map. No-op when already running.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            // A second Start keeps the current file and wide columns; call Stop first to begin a
            // new file.
            if (IsRunning)
            {
                return;
            }
            Directory.CreateDirectory(_directory);
            // append: false truncates any existing file at this path. The file is UTF-8 without a
            // byte-order mark, with CRLF endings on every platform. AutoFlush pushes each line to
            // the file as it is written rather than at Stop.
            _writer = new StreamWriter(FilePath, append: false, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            // These are reset so the new file gets its own header, and the wide columns are
            // rebuilt from this session's first poll.
            _longHeaderWritten = false;
            _wideKeys = null;
            _wideHeaders = null;
            // Stop never clears StartedUtc, so ShouldAutoStop still measures from this start after
            // Stop.
            StartedUtc = DateTime.UtcNow;
            IsRunning = true;
        }
    }

    /// <summary>
    /// Stops recording, flushes, and closes the file. Safe to call when already stopped.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_writer != null)
            {
                // A failed flush, for example on a full disk, is swallowed so Dispose still runs
                // and the handle is released.
                try
                {
                    _writer.Flush();
                }
                catch (Exception)
                {
                    // best effort on shutdown
                }
                _writer.Dispose();
                _writer = null;
            }
            // This is cleared even when no writer was open.
            IsRunning = false;
        }
    }

    /// <summary>True when <see cref="MaxDurationSeconds"/> is set and elapsed since <see cref="StartedUtc"/>.</summary>
    public bool ShouldAutoStop(DateTime utcNow)
    {
        lock (_gate)
        {
            // A zero or negative limit disables auto-stop. The test is inclusive: with a 600 s
            // limit started at 12:00:00 UTC, it returns true from 12:10:00 on.
            return _maxDurationSeconds > 0
                && StartedUtc is { } t
                && utcNow - t >= TimeSpan.FromSeconds(_maxDurationSeconds);
        }
    }

    /// <summary>
    /// Appends one poll worth of rows. For <see cref="TemperatureLogFormat.Wide"/>, one row per call; <paramref name="timestamp"/> is the poll time.
    /// Does nothing when not running.
    /// </summary>
    public void Write(DateTime timestamp, IReadOnlyList<SensorLogEntry> entries)
    {
        System.ArgumentNullException.ThrowIfNull(entries);
        lock (_gate)
        {
            // Writes after Stop are dropped silently, not queued.
            if (_writer == null || !IsRunning)
            {
                return;
            }
            if (_format == TemperatureLogFormat.Wide)
            {
                WriteWide(timestamp, entries);
                return;
            }
            WriteLong(entries);
        }
    }

    /// <summary>Alias of <see cref="Stop"/> for <see cref="IDisposable"/>.</summary>
    public void Dispose() => Stop();

    private void WriteLong(IReadOnlyList<SensorLogEntry> entries)
    {
        // The header is written on the first call even if that call carries no entries.
        if (!_longHeaderWritten)
        {
            _writer!.WriteLine(SensorLogCsvFormatter.FormatLongHeader(_separator));
            _longHeaderWritten = true;
        }
        foreach (var entry in entries)
        {
            _writer!.WriteLine(SensorLogCsvFormatter.FormatLongRow(entry, _separator, _timeFormat));
        }
    }

    private void WriteWide(DateTime timestamp, IReadOnlyList<SensorLogEntry> entries)
    {
        // The column set is fixed by the first Write after Start. If that poll is empty, the
        // header holds only Time and every later row carries just the timestamp.
        if (_wideKeys == null || _wideHeaders == null)
        {
            _wideKeys = new List<string>(entries.Count);
            _wideHeaders = new List<string>(entries.Count);
            foreach (var entry in entries)
            {
                // Columns are keyed by Source|Label but titled Label|Unit, so two sources sharing
                // a label get identical column titles.
                _wideKeys.Add(SensorKey.For(entry.Source, entry.Label));
                _wideHeaders.Add(SensorLogCsvFormatter.FormatWideColumnHeader(entry.Label, entry.Unit));
            }
            _writer!.WriteLine(SensorLogCsvFormatter.FormatWideHeader(_wideHeaders, _separator));
        }

        Dictionary<string, string> valuesByKey = new(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // For a repeated source/label within one poll, the last value wins. If the repeat
            // occurs in the first poll, both duplicate columns show that value.
            valuesByKey[SensorKey.For(entry.Source, entry.Label)] = entry.ValueText;
        }

        // The row length always equals the header length. Keys absent from the header are dropped,
        // and header keys absent from this poll become empty cells.
        string[] row = new string[_wideKeys.Count];
        for (var i = 0; i < _wideKeys.Count; i++)
        {
            row[i] = valuesByKey.TryGetValue(_wideKeys[i], out var text) ? text : string.Empty;
        }

        _writer!.WriteLine(SensorLogCsvFormatter.FormatWideRow(timestamp, row, _separator, _timeFormat));
    }
}
