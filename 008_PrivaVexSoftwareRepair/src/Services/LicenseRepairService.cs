using System.IO;
using PrivaVex.Core.Diagnostics;
using PrivaVex.SoftwareRepair.Models;

namespace PrivaVex.SoftwareRepair.Services;

/// <summary>
/// Audits and repairs the activation of installed Microsoft products through the vendor's own
/// scripts: <c>slmgr.vbs</c> for Windows and <c>OSPP.VBS</c> for Office. A repair re-runs the
/// vendor's activation with the product key that is already installed; no key is made,
/// installed or bypassed.
/// </summary>
public sealed class LicenseRepairService
{
    private const string WindowsId = "windows";
    private const string OfficeId = "office";
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMinutes(3);

    private readonly ProcessRunner _runner;

    /// <summary>Creates the service; a runner tagged <c>license</c> is made when none is given.</summary>
    public LicenseRepairService(ProcessRunner? runner = null) =>
        _runner = runner ?? new ProcessRunner("license");

    /// <summary>The products audited, none selected for repair.</summary>
    public IReadOnlyList<LicenseFixItem> GetDefaultTasks() =>
    [
        new LicenseFixItem { Id = WindowsId, TargetSoftware = "Microsoft Windows" },
        new LicenseFixItem { Id = OfficeId, TargetSoftware = "Microsoft Office" },
    ];

    /// <summary>
    /// The licence status the vendor's script reports, "Not installed" when the product's script
    /// is absent, or "Unavailable" when the script printed no status.
    /// </summary>
    /// <param name="id">The <see cref="LicenseFixItem.Id"/> of the product.</param>
    /// <param name="ct">Cancels the running script.</param>
    public async Task<string> AuditStatusAsync(string id, CancellationToken ct)
    {
        string? script = FindScript(id);
        if (script is null)
            return "Not installed";

        var result = await _runner.RunAsync("cscript.exe", $"//NoLogo \"{script}\" {(id == WindowsId ? "/dli" : "/dstatus")}", ScriptTimeout, ct);
        return ParseLicenseStatus(result.StdOut) ?? "Unavailable";
    }

    /// <summary>Re-runs the vendor's online activation with the installed key.</summary>
    /// <param name="id">The <see cref="LicenseFixItem.Id"/> of the product.</param>
    /// <param name="log">Receives the command and what the script printed.</param>
    /// <param name="ct">Cancels the running script.</param>
    public async Task<(bool Success, string Message)> RepairAsync(string id, Action<string> log, CancellationToken ct)
    {
        string? script = FindScript(id);
        if (script is null)
            return (false, "The product's activation script was not found.");

        string arguments = $"//NoLogo \"{script}\" {(id == WindowsId ? "/ato" : "/act")}";
        log($"> cscript.exe {arguments}");
        var result = await _runner.RunAsync("cscript.exe", arguments, ScriptTimeout, ct);
        foreach (var line in ProcessResultText.Lines(result.StdOut))
            log(line);
        return result.TimedOut ? (false, ProcessResultText.DescribeFailure(result)) : ParseActivationResult(result.StdOut + "\n" + result.StdErr);
    }

    /// <summary>
    /// The value of the "License Status" lines that <c>slmgr /dli</c> and <c>OSPP /dstatus</c>
    /// print, with OSPP's dashes removed. When several products are listed, a licensed one
    /// wins; otherwise the first status is returned. Null when there is no such line.
    /// </summary>
    public static string? ParseLicenseStatus(string output)
    {
        string? first = null;
        foreach (var line in ProcessResultText.Lines(output))
        {
            int colon = line.IndexOf(':');
            if (colon < 0 || !line[..colon].Trim().Equals("License Status", StringComparison.OrdinalIgnoreCase))
                continue;

            string value = line[(colon + 1)..].Trim().Trim('-').Trim();
            if (value.Equals("Licensed", StringComparison.OrdinalIgnoreCase))
                return value;
            if (value.Length > 0)
                first ??= value;
        }

        return first;
    }

    /// <summary>
    /// Reads what <c>slmgr /ato</c> or <c>OSPP /act</c> printed: lines starting with "Error" mean
    /// failure, a line mentioning success means success, anything else is a failure with the
    /// last line printed.
    /// </summary>
    public static (bool Success, string Message) ParseActivationResult(string output)
    {
        var lines = ProcessResultText.Lines(output).ToList();
        var errors = lines.Where(l => l.StartsWith("Error", StringComparison.OrdinalIgnoreCase)).ToList();
        if (errors.Count > 0)
            return (false, string.Join(" ", errors));

        string? success = lines.FirstOrDefault(l => l.Contains("success", StringComparison.OrdinalIgnoreCase));
        if (success is not null)
            return (true, success.Trim('<', '>'));
        return (false, lines.LastOrDefault() ?? "The activation script printed nothing.");
    }

    private static string? FindScript(string id) => id switch
    {
        WindowsId => Path.Combine(Environment.SystemDirectory, "slmgr.vbs"),
        OfficeId => FindOfficeScript(),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown licence item."),
    };

    /// <summary>OSPP.VBS of the newest Office found under either Program Files folder.</summary>
    private static string? FindOfficeScript()
    {
        var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "Microsoft Office"))
            .Where(Directory.Exists);
        return roots
            .SelectMany(r => Directory.EnumerateDirectories(r, "Office*"))
            .Select(d => Path.Combine(d, "OSPP.VBS"))
            .Where(File.Exists)
            .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
