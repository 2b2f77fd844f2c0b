using PrivaVex.Core.Diagnostics;
using PrivaVex.SoftwareRepair.Models;

namespace PrivaVex.SoftwareRepair.Services;

/// <summary>
/// Windows Installer repairs: re-registering the msiexec engine and restarting the Windows
/// Installer service. The commands run through <see cref="ProcessRunner"/>.
/// </summary>
public sealed class InstallerFixService
{
    private const string ReregisterId = "msi-reregister";
    private const string RestartServiceId = "msi-restart-service";
    private static readonly TimeSpan StepTimeout = TimeSpan.FromMinutes(2);

    private readonly ProcessRunner _runner;

    /// <summary>Creates the service; a runner tagged <c>installerfix</c> is made when none is given.</summary>
    public InstallerFixService(ProcessRunner? runner = null) =>
        _runner = runner ?? new ProcessRunner("installerfix");

    /// <summary>The repairs offered, none selected.</summary>
    public IReadOnlyList<InstallerFixItem> GetDefaultTasks() =>
    [
        new InstallerFixItem { Id = ReregisterId, Title = "Re-register the Windows Installer engine (msiexec)" },
        new InstallerFixItem { Id = RestartServiceId, Title = "Restart the Windows Installer service (msiserver)" },
    ];

    /// <summary>
    /// Runs the steps of one repair in order. A step marked as required that fails ends the
    /// repair with its error; stopping a service that is not running is not required.
    /// </summary>
    /// <param name="id">The <see cref="InstallerFixItem.Id"/> of the repair.</param>
    /// <param name="log">Receives each command before it runs.</param>
    /// <param name="ct">Cancels the running command.</param>
    public async Task<(bool Success, string Message)> ExecuteTaskAsync(string id, Action<string> log, CancellationToken ct)
    {
        (string File, string Arguments, bool Required)[] steps = id switch
        {
            ReregisterId => [("msiexec.exe", "/unregister", false), ("msiexec.exe", "/regserver", true)],
            RestartServiceId => [("net.exe", "stop msiserver", false), ("sc.exe", "config msiserver start= demand", true), ("net.exe", "start msiserver", true)],
            _ => [],
        };
        if (steps.Length == 0)
            return (false, $"Unknown installer repair '{id}'.");

        foreach (var (file, arguments, required) in steps)
        {
            log($"> {file} {arguments}");
            var result = await _runner.RunAsync(file, arguments, StepTimeout, ct);
            if (required && (result.TimedOut || result.ExitCode != 0))
                return (false, $"{file} {arguments} failed. {ProcessResultText.DescribeFailure(result)}");
        }

        return (true, "Completed.");
    }
}
