/*
 * Tests residue detection and removal, restore point and registry backups, and runtime auditing
 * and installation. The tests build a temporary folder tree for each test instance and use a
 * RecordingRunner in place of the Windows tools. Static finder and parser methods get real paths.
 * The service methods are checked by the exact commands they issue and the results they return.
 */
using PrivaVex.Core.Diagnostics;
using PrivaVex.SoftwareRepair.Models;
using PrivaVex.SoftwareRepair.Services;
using Xunit;

namespace PrivaVex.Tests.SoftwareRepair;

public sealed class ResidueAndRuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("privavex-residue-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// With file set, only the parent folders are created and then the file is written. Otherwise
    /// the path itself is created as a folder. Either way the full path is returned.
    /// </summary>
    private string Make(string relative, bool file = false)
    {
        string path = Path.Combine(_root, relative);
        // Path.GetDirectoryName is non-null here because every relative path given has a parent
        // under the root.
        Directory.CreateDirectory(file ? Path.GetDirectoryName(path)! : path);
        if (file) File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void FindResidueFolders_ReportsFoldersWithoutProgramFiles()
    {
        // Orphan holds only a log, so it counts as residue. Live holds app.EXE, so a program file
        // in upper case still counts.
        Make("Orphan/logs/install.log", file: true);
        Make("Empty");
        Make("Live/bin/app.EXE", file: true);
        // Microsoft Edge holds no program file, yet it is not expected among the results.
        Make("Microsoft Edge/settings.ini", file: true);
        // Vendor is not expected, because a path inside it, Vendor/Data, is passed in the second
        // list.
        Make("Vendor/Data/cache.dat", file: true);

        // Results are reduced to folder names and sorted, so the order of the scan does not
        // matter.
        var found = ResidueCleanerService.FindResidueFolders([_root], [Path.Combine(_root, "Vendor", "Data")], CancellationToken.None)
            .Select(Path.GetFileName).Order();

        Assert.Equal(["Empty", "Orphan"], found);
    }

    /// <summary>
    /// A quoted string yields the part inside the quotes. An unquoted string is cut after ".exe",
    /// even though the path has spaces. A lone quote yields null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Foo App\\unins000.exe\" /SILENT", "C:\\Program Files\\Foo App\\unins000.exe")]
    [InlineData("C:\\Program Files\\Bar\\uninstall.exe /S _?=C:\\Program Files\\Bar", "C:\\Program Files\\Bar\\uninstall.exe")]
    [InlineData("MsiExec.exe /X{8C4D3F2A-1111-2222-3333-444455556666}", "MsiExec.exe")]
    [InlineData("\"", null)]
    public void GetUninstallExecutable_TakesQuotedPartOrUpToExe(string uninstallString, string? expected) =>
        Assert.Equal(expected, ResidueCleanerService.GetUninstallExecutable(uninstallString));

    /// <summary>
    /// Expected results: a missing install folder is orphaned; an existing folder is orphaned when
    /// its quoted uninstaller (unins.exe) is absent; an existing uninst.exe with no folder is not
    /// orphaned; a bare MsiExec command is not orphaned; an entry with no name is never orphaned.
    /// </summary>
    [Theory]
    [InlineData("Foo", "{gone}", null, true)]
    [InlineData("Foo", "{here}", "\"{here}/unins.exe\" /S", true)]
    [InlineData("Foo", "", "\"{here}/uninst.exe\"", false)]
    [InlineData("Foo", "", "MsiExec.exe /X{8C4D3F2A-1111-2222-3333-444455556666}", false)]
    [InlineData(null, "{gone}", null, false)]
    public void IsOrphanedUninstallEntry_MissingFolderOrUninstaller(string? name, string location, string? uninstall, bool expected)
    {
        // Creates App/uninst.exe only, so unins.exe in the same folder does not exist.
        string here = Path.GetDirectoryName(Make("App/uninst.exe", file: true))!;
        // Swaps the placeholders for real paths. Gone is never created, so it stands for a removed
        // folder.
        string Fill(string s) => s.Replace("{here}", here).Replace("{gone}", Path.Combine(_root, "Gone"));

        Assert.Equal(expected, ResidueCleanerService.IsOrphanedUninstallEntry(name, Fill(location), uninstall is null ? null : Fill(uninstall)));
    }

    [Fact]
    public async Task Clean_TakesRestorePointAndRegistryBackupBeforeDeleting()
    {
        // The same calls, in the same order, as SoftwareFixerViewModel.CleanSelectedResidueAsync.
        var runner = new RecordingRunner();
        var safety = new SafetyBackupService(runner, Path.Combine(_root, "Backups"));
        var cleaner = new ResidueCleanerService(runner);
        const string key = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FooApp";
        Make("Orphan/a/b.log", file: true);
        var folder = new ResidueFinding { Name = "Orphan", PathOrKey = Path.Combine(_root, "Orphan"), TargetType = TargetType.Directory };
        var entry = new ResidueFinding { Name = "Foo", PathOrKey = key, TargetType = TargetType.RegistryKey };

        // The same order the UI follows: a restore point and a registry export come before any
        // removal.
        await safety.CreateRestorePointAsync("PrivaVex Software Fixer Backup", CancellationToken.None);
        await safety.BackupRegistryKeysAsync([key], CancellationToken.None);
        var removedEntry = await cleaner.CleanFindingAsync(entry, _ => { }, CancellationToken.None);
        var removedFolder = await cleaner.CleanFindingAsync(folder, _ => { }, CancellationToken.None);

        // Only three commands are recorded, so the folder is deleted without running a tool, while
        // the registry key is removed with reg.exe delete /f.
        Assert.Collection(runner.Commands,
            c => Assert.StartsWith("powershell.exe -NoProfile -NonInteractive -Command \"Checkpoint-Computer -Description 'PrivaVex Software Fixer Backup'", c),
            c => Assert.StartsWith($"reg.exe export \"{key}\" ", c),
            c => Assert.Equal($"reg.exe delete \"{key}\" /f", c));
        Assert.True(removedEntry.Success && removedFolder.Success);
        Assert.False(Directory.Exists(folder.PathOrKey));
    }

    [Fact]
    public async Task RestorePoint_DailyLimitWarning_IsNotSuccess()
    {
        // The warning arrives on standard output, and it is still expected to be reported as
        // failure with the warning as the message.
        var runner = new RecordingRunner((_, _) => new ProcessResult { StdOut = "WARNING: A new system restore point cannot be created because one has already been created within the past 1440 minutes.\r\n" });

        var (success, message) = await new SafetyBackupService(runner, _root).CreateRestorePointAsync("x", CancellationToken.None);

        Assert.False(success);
        Assert.StartsWith("WARNING: A new system restore point", message);
    }

    /// <summary>
    /// The expected version is the highest 8.x WindowsDesktop.App, compared by number: 8.0.11 beats
    /// 8.0.2, while the 9.0 preview and other runtimes are ignored. A list without
    /// WindowsDesktop.App gives Missing.
    /// </summary>
    [Theory]
    [InlineData("Microsoft.AspNetCore.App 8.0.20 [C:\\Program Files\\dotnet\\shared\\Microsoft.AspNetCore.App]\r\nMicrosoft.WindowsDesktop.App 8.0.2 [C:\\Program Files\\dotnet\\shared\\Microsoft.WindowsDesktop.App]\r\nMicrosoft.WindowsDesktop.App 8.0.11 [C:\\Program Files\\dotnet\\shared\\Microsoft.WindowsDesktop.App]\r\nMicrosoft.WindowsDesktop.App 9.0.0-rc.2.24474.3 [C:\\Program Files\\dotnet\\shared\\Microsoft.WindowsDesktop.App]\r\n", true, "Installed", "Version 8.0.11")]
    [InlineData("Microsoft.NETCore.App 8.0.11 [C:\\Program Files\\dotnet\\shared\\Microsoft.NETCore.App]\r\n", false, "Missing", "Not found on this PC.")]
    public async Task AuditDesktopRuntime_ReadsListRuntimes(string listOutput, bool installed, string badge, string message)
    {
        var runner = new RecordingRunner((_, _) => new ProcessResult { StdOut = listOutput });
        var service = new RuntimeManagerService(runner);
        // The first monitored package whose name starts with ".NET 8".
        var pkg = service.GetMonitoredPackages().Single(p => p.Name.StartsWith(".NET 8"));

        await service.AuditPackageStatusAsync(pkg, CancellationToken.None);

        Assert.Equal((installed, badge, message), (pkg.IsInstalled, pkg.StateBadge, pkg.StatusMessage));
        Assert.Equal("dotnet --list-runtimes", runner.Commands.Single());
    }

    [Fact]
    public async Task Install_OfflineInstallerRunsSilently_RestartPendingCountsAsSuccess()
    {
        string installer = Make("offline/vc_redist.x64.exe", file: true);
        // Exit code 3010 is expected to count as success, with a note to restart Windows.
        var runner = new RecordingRunner((_, _) => new ProcessResult { ExitCode = 3010 });
        var service = new RuntimeManagerService(runner);

        // Passes the folder that holds vc_redist.x64.exe as the offline installer folder for the
        // first monitored package.
        var (success, message) = await service.InstallPackageAsync(service.GetMonitoredPackages()[0], Path.GetDirectoryName(installer)!, _ => { }, CancellationToken.None);

        Assert.Equal((true, "Installed; restart Windows to finish."), (success, message));
        // The installer found in the folder runs directly with silent, no-restart switches, and
        // its path is not quoted.
        Assert.Equal($"{installer} /install /quiet /norestart", runner.Commands.Single());
    }

    [Fact]
    public async Task Install_NoOfflineInstaller_FallsBackToWinget()
    {
        var runner = new RecordingRunner((_, _) => new ProcessResult { ExitCode = 1, StdOut = "No package found matching input criteria.\r\n" });
        var service = new RuntimeManagerService(runner);

        // The offline folder is empty, so the second package is installed by winget id instead.
        var (success, message) = await service.InstallPackageAsync(service.GetMonitoredPackages()[1], Make("empty"), _ => { }, CancellationToken.None);

        // A nonzero exit code means failure, and the message is "Exit code 1: " followed by the
        // trimmed output.
        Assert.Equal((false, "Exit code 1: No package found matching input criteria."), (success, message));
        Assert.Equal("winget install --id Microsoft.VCRedist.2015+.x86 --exact --silent --accept-package-agreements --accept-source-agreements", runner.Commands.Single());
    }
}
