using PrivaVex.Core.Diagnostics;

namespace PrivaVex.SoftwareRepair.Services;

/// <summary>
/// Reads the text a console tool printed, for the messages the repair services report.
/// </summary>
internal static class ProcessResultText
{
    /// <summary>The non-blank lines of <paramref name="text"/>, trimmed.</summary>
    public static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    /// <summary>
    /// Why a run failed: the exit code with the last line of standard error, or of standard
    /// output when the tool wrote its error there.
    /// </summary>
    public static string DescribeFailure(ProcessResult result)
    {
        if (result.TimedOut)
            return "The tool did not finish in time.";
        string? line = Lines(result.StdErr).LastOrDefault() ?? Lines(result.StdOut).LastOrDefault();
        return $"Exit code {result.ExitCode}" + (line is null ? "." : $": {line}");
    }
}
