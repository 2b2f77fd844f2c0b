using System.IO;
using System.Text;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;

namespace PrivaVex.SoftwareRepair.Services;

/// <summary>
/// Makes the rollback points taken before residue is cleaned: a System Restore point and an
/// export of the registry keys about to be deleted.
/// </summary>
public sealed class SafetyBackupService
{
    private const string RegHeader = "Windows Registry Editor Version 5.00";
    private static readonly TimeSpan RestorePointTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(1);

    private readonly ProcessRunner _runner;
    private readonly string _backupDirectory;

    /// <summary>Creates the service.</summary>
    /// <param name="runner">Runs the tools; a runner tagged <c>safety</c> is made when null.</param>
    /// <param name="backupDirectory">Where registry exports go; <c>Backups</c> beside the settings file when null.</param>
    public SafetyBackupService(ProcessRunner? runner, string? backupDirectory = null)
    {
        _runner = runner ?? new ProcessRunner("safety");
        _backupDirectory = backupDirectory ?? Path.Combine(Path.GetDirectoryName(AppConfig.ConfigPath) ?? string.Empty, "Backups");
    }

    /// <summary>Creates a System Restore point through PowerShell's Checkpoint-Computer.</summary>
    /// <param name="description">The restore point's name.</param>
    /// <param name="ct">Cancels the run.</param>
    public async Task<(bool Success, string Message)> CreateRestorePointAsync(string description, CancellationToken ct)
    {
        string command = $"Checkpoint-Computer -Description '{description.Replace("'", "''")}' -RestorePointType MODIFY_SETTINGS";
        var result = await _runner.RunAsync("powershell.exe", $"-NoProfile -NonInteractive -Command \"{command}\"", RestorePointTimeout, ct);
        if (result.TimedOut || result.ExitCode != 0 || result.StdErr.Trim().Length > 0)
            return (false, ProcessResultText.DescribeFailure(result));

        // Windows makes at most one restore point a day and says so in a warning.
        string? warning = ProcessResultText.Lines(result.StdOut).FirstOrDefault(l => l.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase));
        return warning is null ? (true, "Restore point created.") : (false, warning);
    }

    /// <summary>
    /// Exports each key with <c>reg export</c> and joins the exports into one .reg file in the
    /// backup folder. Keys that cannot be exported are left out.
    /// </summary>
    /// <returns>The .reg file, or null when no key was exported.</returns>
    public async Task<string?> BackupRegistryKeysAsync(IEnumerable<string> keys, CancellationToken ct)
    {
        Directory.CreateDirectory(_backupDirectory);
        string stem = Path.Combine(_backupDirectory, "registry-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var merged = new StringBuilder(RegHeader + "\r\n");
        int exported = 0;
        foreach (var (key, index) in keys.Select((k, i) => (k, i)))
        {
            string part = $"{stem}-{index}.reg";
            var result = await _runner.RunAsync("reg.exe", $"export \"{key}\" \"{part}\" /y", ExportTimeout, ct);
            if (result.ExitCode == 0 && File.Exists(part))
            {
                // Each export starts with the same header line; the joined file keeps one.
                merged.Append(File.ReadAllText(part).Replace(RegHeader, string.Empty).TrimEnd()).Append("\r\n\r\n");
                exported++;
            }

            File.Delete(part);
        }

        if (exported == 0)
            return null;
        string file = stem + ".reg";
        await File.WriteAllTextAsync(file, merged.ToString(), Encoding.Unicode, ct);
        return file;
    }
}
