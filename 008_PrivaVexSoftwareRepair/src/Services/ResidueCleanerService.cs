using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using PrivaVex.Core.Diagnostics;
using PrivaVex.SoftwareRepair.Models;

namespace PrivaVex.SoftwareRepair.Services;

/// <summary>
/// Finds and removes what removed programs left behind: uninstall registry entries whose
/// program is gone, and program folders that hold no program files any more.
/// </summary>
public sealed class ResidueCleanerService
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPath32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly TimeSpan RegTimeout = TimeSpan.FromMinutes(1);
    private static readonly string[] ProgramFileExtensions = [".exe", ".dll", ".sys"];

    /// <summary>Program Files folders that Windows itself ships; never reported.</summary>
    private static readonly HashSet<string> ProtectedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Common Files", "Internet Explorer", "MSBuild", "Reference Assemblies", "Uninstall Information",
        "ModifiableWindowsApps", "dotnet",
    };

    private static readonly EnumerationOptions DeepOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    private readonly ProcessRunner _runner;

    /// <summary>Creates the service; a runner tagged <c>residue</c> is made when none is given.</summary>
    public ResidueCleanerService(ProcessRunner? runner = null) =>
        _runner = runner ?? new ProcessRunner("residue");

    /// <summary>
    /// Lists orphaned uninstall entries of HKLM (64- and 32-bit) and HKCU, then residue folders
    /// in the Program Files folders. Folders named as an installed program's location are kept.
    /// </summary>
    /// <param name="log">Receives progress lines.</param>
    /// <param name="ct">Stops the scan between entries.</param>
    public Task<List<ResidueFinding>> ScanAsync(Action<string> log, CancellationToken ct) => Task.Run(() =>
    {
        var findings = new List<ResidueFinding>();
        var installLocations = new List<string>();

        log("Checking uninstall entries...");
        foreach (var (hiveName, hive, path) in new[]
                 {
                     ("HKLM", RegistryHive.LocalMachine, UninstallPath),
                     ("HKLM", RegistryHive.LocalMachine, UninstallPath32),
                     ("HKCU", RegistryHive.CurrentUser, UninstallPath),
                 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var uninstall = baseKey.OpenSubKey(path);
            if (uninstall is null) continue;

            foreach (var name in uninstall.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var entry = uninstall.OpenSubKey(name);
                if (entry is null) continue;

                string? displayName = entry.GetValue("DisplayName") as string;
                string? location = entry.GetValue("InstallLocation") as string;
                if (IsOrphanedUninstallEntry(displayName, location, entry.GetValue("UninstallString") as string))
                {
                    findings.Add(new ResidueFinding { Name = displayName!, PathOrKey = $@"{hiveName}\{path}\{name}", TargetType = TargetType.RegistryKey });
                    log($"[ORPHAN] {displayName}");
                }
                else if (!string.IsNullOrWhiteSpace(location))
                {
                    installLocations.Add(location.Trim().Trim('"'));
                }
            }
        }

        log("Checking program folders...");
        var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in FindResidueFolders(roots, installLocations, ct))
        {
            findings.Add(new ResidueFinding { Name = Path.GetFileName(dir), PathOrKey = dir, TargetType = TargetType.Directory });
            log($"[FOLDER] {dir}");
        }

        log($"Found {findings.Count} residue item(s).");
        return findings;
    }, ct);

    /// <summary>
    /// True for an uninstall entry with a display name whose install folder is gone, or whose
    /// uninstaller program is gone. Entries uninstalled through msiexec or with relative paths
    /// are not judged by the uninstaller.
    /// </summary>
    public static bool IsOrphanedUninstallEntry(string? displayName, string? installLocation, string? uninstallString)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return false;

        string location = Environment.ExpandEnvironmentVariables(installLocation?.Trim().Trim('"') ?? string.Empty);
        if (location.Length > 0 && !Directory.Exists(location))
            return true;

        string? uninstaller = uninstallString is null ? null : GetUninstallExecutable(uninstallString);
        return uninstaller is not null
            && Path.IsPathRooted(uninstaller)
            && !Path.GetFileName(uninstaller).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            && !File.Exists(uninstaller);
    }

    /// <summary>
    /// The program an UninstallString starts: the quoted part when it begins with a quote,
    /// otherwise everything up to the first ".exe". Null when neither is found.
    /// </summary>
    public static string? GetUninstallExecutable(string uninstallString)
    {
        string text = Environment.ExpandEnvironmentVariables(uninstallString.Trim());
        if (text.StartsWith('"'))
        {
            int end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : null;
        }

        int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? text[..(exe + 4)] : null;
    }

    /// <summary>
    /// The top-level folders of <paramref name="roots"/> that hold no .exe, .dll or .sys file at
    /// any depth. Folders Windows ships (names starting with Windows or Microsoft, and a few
    /// others), hidden or system folders, links, and folders that are or contain an installed
    /// program's location are left out.
    /// </summary>
    public static IEnumerable<string> FindResidueFolders(IEnumerable<string> roots, IReadOnlyCollection<string> installLocations, CancellationToken ct)
    {
        var locations = installLocations.Select(l => Path.TrimEndingDirectorySeparator(l) + Path.DirectorySeparatorChar).ToList();
        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                ct.ThrowIfCancellationRequested();
                string name = Path.GetFileName(dir);
                if (ProtectedFolderNames.Contains(name)
                    || name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                    || (File.GetAttributes(dir) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                    continue;

                string prefix = dir + Path.DirectorySeparatorChar;
                if (locations.Any(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    continue;

                if (!Directory.EnumerateFiles(dir, "*", DeepOptions).Any(f => ProgramFileExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
                    yield return dir;
            }
        }
    }

    /// <summary>
    /// Removes one finding: a folder with all its content, or a registry key or value through
    /// <c>reg delete</c>.
    /// </summary>
    /// <param name="finding">The finding to remove.</param>
    /// <param name="log">Receives what is removed.</param>
    /// <param name="ct">Cancels the running command.</param>
    public async Task<(bool Success, string Message)> CleanFindingAsync(ResidueFinding finding, Action<string> log, CancellationToken ct)
    {
        log($"Removing {finding.PathOrKey}...");
        if (finding.TargetType == TargetType.Directory)
        {
            try
            {
                await Task.Run(() => Directory.Delete(finding.PathOrKey, recursive: true), ct);
                return (true, "Folder removed.");
            }
            catch (DirectoryNotFoundException)
            {
                return (true, "Folder was already gone.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return (false, $"{ex.Message} Unlock the folder and try again.");
            }
        }

        // A value's path is its key's path, a backslash and the value name.
        int slash = finding.PathOrKey.LastIndexOf('\\');
        string arguments = finding.TargetType == TargetType.RegistryKey
            ? $"delete \"{finding.PathOrKey}\" /f"
            : $"delete \"{finding.PathOrKey[..slash]}\" /v \"{finding.PathOrKey[(slash + 1)..]}\" /f";
        var result = await _runner.RunAsync("reg.exe", arguments, RegTimeout, ct);
        return result.ExitCode == 0 && !result.TimedOut
            ? (true, "Registry entry removed.")
            : (false, ProcessResultText.DescribeFailure(result));
    }

    /// <summary>
    /// Ends the processes that hold files in <paramref name="path"/> open, as the Restart
    /// Manager reports them. Critical system processes and this program are never ended.
    /// </summary>
    /// <returns>The number of processes ended and a line describing the outcome.</returns>
    public (int Killed, string Message) UnlockDirectory(string path)
    {
        if (!Directory.Exists(path))
            return (0, "Folder no longer exists.");

        string[] files = Directory.GetFiles(path, "*", DeepOptions);
        if (files.Length == 0)
            return (0, "No files inside; nothing holds it.");

        var holders = RestartManager.GetHolders(files);
        if (holders.Count == 0)
            return (0, "No process holds files in this folder.");

        var ended = new List<string>();
        var failed = new List<string>();
        foreach (var (pid, appName, critical) in holders)
        {
            if (critical || pid == Environment.ProcessId)
            {
                failed.Add($"{appName} (protected)");
                continue;
            }

            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
                process.WaitForExit(5000);
                ended.Add(appName);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                failed.Add($"{appName} ({ex.Message})");
            }
        }

        string message = ended.Count > 0 ? $"Ended {string.Join(", ", ended)}." : "No process ended.";
        if (failed.Count > 0)
            message += $" Not ended: {string.Join(", ", failed)}.";
        return (ended.Count, message);
    }

    /// <summary>The Restart Manager calls (rstrtmgr.dll) that list the processes holding files.</summary>
    private static class RestartManager
    {
        private const int ErrorMoreData = 234;
        private const int CchRmSessionKey = 32;
        private const int CchRmMaxAppName = 255;
        private const int CchRmMaxSvcName = 63;
        private const int RmCritical = 1000;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>Process id, name and critical flag of each process holding one of the files.</summary>
        public static List<(int Pid, string Name, bool Critical)> GetHolders(string[] files)
        {
            int rc = RmStartSession(out uint session, 0, new StringBuilder(CchRmSessionKey + 1));
            if (rc != 0)
                throw new System.ComponentModel.Win32Exception(rc);
            try
            {
                rc = RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null);
                if (rc != 0)
                    throw new System.ComponentModel.Win32Exception(rc);

                uint count = 0;
                uint reasons = 0;
                RM_PROCESS_INFO[]? infos = null;
                while ((rc = RmGetList(session, out uint needed, ref count, infos, ref reasons)) == ErrorMoreData)
                {
                    infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                }

                if (rc != 0)
                    throw new System.ComponentModel.Win32Exception(rc);
                return (infos ?? []).Take((int)count)
                    .Select(i => (i.Process.dwProcessId, i.strAppName, i.ApplicationType == RmCritical))
                    .ToList();
            }
            finally
            {
                RmEndSession(session);
            }
        }
    }
}
