using System;
using System.Globalization;
using System.IO;
using System.Text;
using PrivaVex.Core.Configuration;

namespace PrivaVex.Core.Diagnostics;

/// <summary>
/// A log file for one operation run, such as a migration or a SMART retry. Files go into one
/// folder per day under <see cref="LogRoot"/>, so old days can be pruned as a whole. Every line
/// is flushed as it is written, so the file survives a crash.
/// </summary>
public sealed class OperationLog : IDisposable
{
    private const string DayFolderFormat = "yyyy-MM-dd";
    private const int MaximumNameAttempts = 100;

    private readonly object _sync = new();
    private StreamWriter? _writer;

    /// <summary>
    /// Creates <c>&lt;day folder&gt;\&lt;operation&gt;-&lt;HHmmss&gt;.log</c>; a second log of the
    /// same operation in the same second gets a numeric suffix.
    /// </summary>
    /// <param name="operationName">Short tag naming the operation, for example <c>migration</c>.</param>
    /// <exception cref="IOException">The folder or file could not be created.</exception>
    /// <exception cref="UnauthorizedAccessException">The log folder is not writable.</exception>
    public OperationLog(string operationName)
        : this(operationName, LogRoot, DateTime.Now)
    {
    }

    internal OperationLog(string operationName, string logRoot, DateTime now)
    {
        string folder = GetDayFolder(logRoot, now);
        Directory.CreateDirectory(folder);
        string stem = SanitizeName(operationName) + "-" + now.ToString("HHmmss", CultureInfo.InvariantCulture);

        for (int attempt = 1; ; attempt++)
        {
            string candidate = Path.Combine(folder, attempt == 1 ? stem + ".log" : stem + "-" + attempt.ToString(CultureInfo.InvariantCulture) + ".log");
            try
            {
                // CreateNew never reuses another run's file.
                var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                FilePath = candidate;
                break;
            }
            catch (IOException) when (File.Exists(candidate) && attempt < MaximumNameAttempts)
            {
            }
        }
    }

    /// <summary>
    /// The folder that holds the per-day log folders: <c>Logs\Operations</c> beside the
    /// settings file.
    /// </summary>
    internal static string LogRoot { get; } = Path.Combine(
        Path.GetDirectoryName(AppConfig.ConfigPath) ?? string.Empty, "Logs", "Operations");

    /// <summary>Full path of this run's log file.</summary>
    public string FilePath { get; } = string.Empty;

    /// <summary>Appends one time-stamped line. Does nothing once the log is disposed.</summary>
    public void Write(string message)
    {
        string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] " + (message ?? string.Empty);
        lock (_sync)
        {
            _writer?.WriteLine(line);
        }
    }

    /// <summary>Closes the file.</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>
    /// Deletes the day folders older than <paramref name="retentionDays"/> days. Today's folder
    /// is always kept, so 0 keeps only today. Entries whose names are not dates are left alone.
    /// </summary>
    /// <param name="retentionDays">Days to keep; a negative value counts as 0.</param>
    public static void PruneOldLogs(int retentionDays) => PruneOldLogs(retentionDays, LogRoot, DateTime.Today);

    internal static void PruneOldLogs(int retentionDays, string logRoot, DateTime today)
    {
        if (!Directory.Exists(logRoot))
        {
            return;
        }

        DateTime cutoff = today.Date.AddDays(-Math.Max(0, retentionDays));
        foreach (string folder in Directory.EnumerateDirectories(logRoot))
        {
            if (DateTime.TryParseExact(Path.GetFileName(folder), DayFolderFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime day)
                && day < cutoff)
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }

    internal static string GetDayFolder(string logRoot, DateTime timestamp) =>
        Path.Combine(logRoot, timestamp.ToString(DayFolderFormat, CultureInfo.InvariantCulture));

    private static string SanitizeName(string operationName)
    {
        string name = string.IsNullOrWhiteSpace(operationName) ? "operation" : operationName.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return name;
    }
}
