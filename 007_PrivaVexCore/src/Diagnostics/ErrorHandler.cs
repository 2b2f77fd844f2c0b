using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrivaVex.Core.Diagnostics;

/// <summary>
/// Turns a failure into a <see cref="SectionError"/> for the page's banner and records it in
/// the trace and in the day's <c>errors.log</c> beside the operation logs. Never throws.
/// </summary>
public static class ErrorHandler
{
    private const string ErrorLogName = "errors.log";
    private static readonly object FileLock = new();

    /// <summary>Records a failure that has no exception, such as a validation summary.</summary>
    /// <param name="section">The part of the program reporting it, for example <c>Settings</c>.</param>
    /// <param name="userMessage">The message shown to the user.</param>
    public static SectionError Handle(string section, string userMessage) =>
        Record(section, userMessage, null);

    /// <summary>Records a caught exception together with the message shown to the user.</summary>
    /// <param name="section">The part of the program reporting it, for example <c>Migration</c>.</param>
    /// <param name="exception">The caught exception; its type and messages become the detail.</param>
    /// <param name="userMessage">The message shown to the user.</param>
    public static SectionError Handle(string section, Exception exception, string userMessage) =>
        Record(section, userMessage, exception);

    private static SectionError Record(string section, string userMessage, Exception? exception)
    {
        section = string.IsNullOrWhiteSpace(section) ? "General" : section.Trim();
        var error = new SectionError
        {
            Title = section + " error",
            Message = userMessage ?? string.Empty,
            Detail = exception is null ? string.Empty : DescribeChain(exception),
            Timestamp = DateTime.Now,
        };

        // The log keeps the stack trace, which the banner leaves out.
        string entry = "[" + error.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] "
            + section + ": " + error.Message
            + (exception is null ? string.Empty : Environment.NewLine + exception);
        Trace.WriteLine(entry);
        AppendToErrorLog(entry, error.Timestamp);
        return error;
    }

    /// <summary>
    /// "Type: message" for the exception and each inner exception, one per line.
    /// </summary>
    private static string DescribeChain(Exception exception)
    {
        var sb = new StringBuilder();
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (sb.Length > 0)
            {
                sb.Append(Environment.NewLine);
            }

            sb.Append(current.GetType().Name).Append(": ").Append(current.Message);
        }

        return sb.ToString();
    }

    private static void AppendToErrorLog(string entry, DateTime timestamp)
    {
        // Reporting an error must never raise a second one, so a log that cannot be written is
        // skipped; the trace line above still carries the entry.
        try
        {
            string folder = OperationLog.GetDayFolder(OperationLog.LogRoot, timestamp);
            lock (FileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, ErrorLogName), entry + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }
}
