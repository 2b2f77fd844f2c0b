using System.ComponentModel;
using System.Globalization;
using System.IO;
using PrivaVex.BootRepair.Models;
using PrivaVex.Core.Diagnostics;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Carries out the repairs that a detection report's findings suggest, per Windows installation:
/// on a GPT disk <c>bcdboot /f UEFI</c> onto the disk's EFI System Partition (recreated with
/// diskpart only when <see cref="RepairOptions.AllowDestructiveGptRewrite"/> is set); on an MBR
/// disk <c>bootsect /nt60 /mbr</c> when the boot code or signature is missing,
/// <c>bcdboot /f BIOS</c> onto the installation's volume, and diskpart's <c>active</c> when no
/// partition is active. BitLocker-locked installations are skipped. Every tool runs through
/// <see cref="ProcessRunner"/>; each step is logged and reported.
/// </summary>
public sealed class BootRepairService : IDisposable
{
    private const int EspSizeMegabytes = 260;
    // Letters tried, in order, for mounting a system partition during the repair.
    private const string MountLetters = "SZYXWVUTRQPONMLKJIHGFE";
    private static readonly TimeSpan StepTimeout = TimeSpan.FromMinutes(10);

    private readonly ProcessRunner _runner;
    private readonly bool _ownsRunner;

    /// <summary>Creates the service. A default <see cref="ProcessRunner"/> (tag <c>bootrepair</c>) is created when none is supplied and disposed with the service.</summary>
    public BootRepairService(ProcessRunner? runner)
    {
        _ownsRunner = runner is null;
        _runner = runner ?? new ProcessRunner("bootrepair", null);
    }

    /// <summary>
    /// Repairs every Windows installation in <paramref name="report"/>, the running one last so
    /// that its boot entry stays the default. Awaits resume on the caller's context, so
    /// <paramref name="log"/> is called where the caller runs.
    /// </summary>
    public async Task<RepairReport> RepairAsync(BootDetectionReport report, RepairOptions options, Action<string> log, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(log);

        var steps = new List<RepairStepResult>();
        if (report.Installs.Count == 0)
        {
            log("No Windows installation was found; nothing to repair.");
        }

        foreach (WindowsInstall install in report.Installs.OrderBy(i => i.IsRunningInstall))
        {
            ct.ThrowIfCancellationRequested();
            string drive = install.DriveLetter;
            DiskInfo? disk = report.Disks.FirstOrDefault(d => d.DiskNumber == install.DiskNumber);
            if (IsLocked(report, drive))
            {
                steps.Add(Skip(log, "Repair " + drive, "Volume locked — unlock first; repair is skipped for this installation."));
            }
            else if (disk is null || disk.RawAccessDenied)
            {
                steps.Add(Skip(log, "Repair " + drive, "The disk holding this installation was not inspected; run detection as administrator."));
            }
            else if (string.Equals(disk.PartitionStyle, "GPT", StringComparison.OrdinalIgnoreCase))
            {
                await RepairUefiAsync(steps, report, options, install, disk, log, ct);
            }
            else
            {
                await RepairBiosAsync(steps, install, disk, log, ct);
            }
        }

        return new RepairReport { Steps = steps };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_ownsRunner)
        {
            _runner.Dispose();
        }
    }

    private async Task RepairUefiAsync(List<RepairStepResult> steps, BootDetectionReport report, RepairOptions options, WindowsInstall install, DiskInfo disk, Action<string> log, CancellationToken ct)
    {
        string diskLabel = "Disk " + disk.DiskNumber.ToString(CultureInfo.InvariantCulture);
        char? letter = FreeDriveLetter(report);
        if (letter is null)
        {
            steps.Add(Fail(log, "Mount the EFI System Partition of " + diskLabel, "No free drive letter is left to mount the system partition."));
            return;
        }

        GptPartitionEntry? esp = disk.Gpt?.Partitions.FirstOrDefault(p => p.IsEsp);
        RepairStepResult mount;
        if (esp is null)
        {
            if (!options.AllowDestructiveGptRewrite)
            {
                steps.Add(Skip(log, "Recreate the EFI System Partition on " + diskLabel, "Recreating the EFI System Partition rewrites the partition table and was not confirmed."));
                return;
            }

            // Room for the new ESP is taken from the end of the Windows volume.
            mount = await RunDiskpartAsync("Recreate the EFI System Partition on " + diskLabel,
            [
                "select volume " + install.DriveLetter.TrimEnd(':'),
                "shrink desired=" + EspSizeMegabytes.ToString(CultureInfo.InvariantCulture) + " minimum=" + EspSizeMegabytes.ToString(CultureInfo.InvariantCulture),
                "select disk " + disk.DiskNumber.ToString(CultureInfo.InvariantCulture),
                "create partition efi size=" + EspSizeMegabytes.ToString(CultureInfo.InvariantCulture),
                "format quick fs=fat32 label=\"System\"",
                "assign letter=" + letter,
            ], log, ct);
        }
        else
        {
            // Windows numbers a disk's partitions from 1 in the order of the used entry slots.
            int partitionNumber = disk.Gpt!.Partitions.Count(p => !p.IsEmpty && p.Index < esp.Index) + 1;
            mount = await RunDiskpartAsync("Mount the EFI System Partition of " + diskLabel + " as " + letter + ":",
            [
                "select disk " + disk.DiskNumber.ToString(CultureInfo.InvariantCulture),
                "select partition " + partitionNumber.ToString(CultureInfo.InvariantCulture),
                "assign letter=" + letter,
            ], log, ct);
        }

        steps.Add(mount);
        if (!mount.Success)
        {
            return;
        }

        steps.Add(await RunBcdBootAsync(install, letter + ":", "UEFI", log, ct));
        steps.Add(await RunDiskpartAsync("Unmount " + letter + ":", ["select volume " + letter, "remove letter=" + letter], log, ct));
    }

    private async Task RepairBiosAsync(List<RepairStepResult> steps, WindowsInstall install, DiskInfo disk, Action<string> log, CancellationToken ct)
    {
        string drive = install.DriveLetter;
        MbrInfo? mbr = disk.Mbr;
        if (mbr?.HasBootSignature != true || !mbr.HasBootCode)
        {
            steps.Add(await RunStepAsync("Rewrite the master boot record of Disk " + disk.DiskNumber.ToString(CultureInfo.InvariantCulture), "bootsect", "/nt60 " + drive + " /mbr", log, ct));
        }

        // The installation's own volume serves as the system partition.
        steps.Add(await RunBcdBootAsync(install, drive, "BIOS", log, ct));

        if (mbr?.HasActivePartition != true)
        {
            steps.Add(await RunDiskpartAsync("Mark " + drive + " active", ["select volume " + drive.TrimEnd(':'), "active"], log, ct));
        }
    }

    private Task<RepairStepResult> RunBcdBootAsync(WindowsInstall install, string systemPartition, string firmware, Action<string> log, CancellationToken ct) =>
        RunStepAsync(
            "Rebuild the boot files of " + install.DriveLetter + " on " + systemPartition + " (" + firmware + ")",
            "bcdboot",
            "\"" + install.WindowsDirectory + "\" /s " + systemPartition + " /f " + firmware,
            log,
            ct);

    /// <summary>Runs a diskpart script from a temporary file, deleted afterwards.</summary>
    private async Task<RepairStepResult> RunDiskpartAsync(string title, IReadOnlyList<string> script, Action<string> log, CancellationToken ct)
    {
        string scriptPath = Path.Combine(Path.GetTempPath(), "privavex-diskpart-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            await File.WriteAllLinesAsync(scriptPath, script, ct);
            return await RunStepAsync(title, "diskpart", "/s \"" + scriptPath + "\"", log, ct, string.Join("; ", script));
        }
        finally
        {
            File.Delete(scriptPath);
        }
    }

    private async Task<RepairStepResult> RunStepAsync(string title, string fileName, string arguments, Action<string> log, CancellationToken ct, string? shown = null)
    {
        string command = fileName + " " + (shown ?? arguments);
        log(title + ": " + command);
        ProcessResult result;
        try
        {
            result = await _runner.RunAsync(fileName, arguments, StepTimeout, ct);
        }
        catch (Win32Exception ex)
        {
            return Fail(log, title, command + " could not be started: " + ex.Message);
        }

        string[] output = (result.StdOut + "\n" + result.StdErr)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string line in output)
        {
            log("  " + line);
        }

        return new RepairStepResult
        {
            Title = title,
            Success = !result.TimedOut && result.ExitCode == 0,
            Detail = command + (result.TimedOut ? " timed out." : " exited with code " + result.ExitCode.ToString(CultureInfo.InvariantCulture) + "."),
            Output = output,
        };
    }

    /// <summary>Detection reports a locked volume as an Error finding titled "BitLocker — X:".</summary>
    private static bool IsLocked(BootDetectionReport report, string drive) => report.Findings.Any(f =>
        f.Status == FindingStatus.Error
        && f.Title.StartsWith("BitLocker", StringComparison.Ordinal)
        && string.Equals(f.Scope, drive, StringComparison.OrdinalIgnoreCase));

    private static char? FreeDriveLetter(BootDetectionReport report)
    {
        var used = new HashSet<char>(report.Installs.Select(i => char.ToUpperInvariant(i.DriveLetter.FirstOrDefault())));
        try
        {
            used.UnionWith(DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without the list, the letters of the installs are still avoided.
        }

        return MountLetters.Select(c => (char?)c).FirstOrDefault(c => !used.Contains(c!.Value));
    }

    private static RepairStepResult Skip(Action<string> log, string title, string detail)
    {
        log(title + ": skipped — " + detail);
        return new RepairStepResult { Title = title, Skipped = true, Detail = detail };
    }

    private static RepairStepResult Fail(Action<string> log, string title, string detail)
    {
        log(title + ": " + detail);
        return new RepairStepResult { Title = title, Success = false, Detail = detail };
    }
}
