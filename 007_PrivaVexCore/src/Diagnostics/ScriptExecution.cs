using System.Globalization;
using System.Text;

namespace PrivaVex.Core.Diagnostics;

/// <summary>
/// Runs DiskPart scripts through a <see cref="ProcessRunner"/> and builds the small
/// letter-assignment scripts the migration uses around the cloned partitions.
/// </summary>
public static class ScriptExecution
{
    /// <summary>DiskPart reads its <c>/s</c> script line by line; every line ends with CRLF.</summary>
    private const string LineEnding = "\r\n";

    /// <summary>Longest time one DiskPart script may run.</summary>
    private static readonly TimeSpan DiskpartTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Writes <paramref name="script"/> to a temporary file, runs <c>diskpart /s</c> on it and
    /// deletes the file afterwards.
    /// </summary>
    /// <param name="runner">Runner that starts diskpart and logs the run.</param>
    /// <param name="script">DiskPart script text.</param>
    /// <param name="ct">Cancellation token; cancelling kills diskpart.</param>
    /// <returns>The diskpart process result.</returns>
    public static async Task<ProcessResult> RunDiskpartAsync(ProcessRunner runner, string script, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrWhiteSpace(script);

        string path = Path.Combine(Path.GetTempPath(), "privavex-diskpart-" + Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllTextAsync(path, script, Encoding.ASCII, ct).ConfigureAwait(false);
        try
        {
            return await runner.RunAsync("diskpart", "/s \"" + path + "\"", DiskpartTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Builds the script that assigns or removes drive letter <paramref name="letter"/> on
    /// partition <paramref name="partitionNumber"/> of disk <paramref name="diskNumber"/>.
    /// </summary>
    /// <param name="diskNumber">Physical disk number.</param>
    /// <param name="partitionNumber">1-based partition number on that disk.</param>
    /// <param name="letter">Drive letter, without colon.</param>
    /// <param name="assign"><see langword="true"/> to assign the letter, <see langword="false"/> to remove it.</param>
    /// <returns>The script text, each line terminated with CRLF.</returns>
    public static string BuildLetterScript(int diskNumber, int partitionNumber, char letter, bool assign)
    {
        char upper = char.ToUpperInvariant(letter);
        string[] lines =
        [
            "select disk " + diskNumber.ToString(CultureInfo.InvariantCulture),
            "select partition " + partitionNumber.ToString(CultureInfo.InvariantCulture),
            (assign ? "assign letter=" : "remove letter=") + upper,
            "exit",
        ];
        return string.Concat(lines.Select(line => line + LineEnding));
    }
}
