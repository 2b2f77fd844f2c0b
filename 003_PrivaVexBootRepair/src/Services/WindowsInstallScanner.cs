/*
 * Scans the fixed, ready drives for a Windows\System32 that holds winload.efi, winload.exe or
 * ntoskrnl.exe, and records each match as a WindowsInstall. The record holds the found paths, the
 * file versions, whether the drive is the running system's, and the disk number from the resolver.
 * If the drive list cannot be read, the scan returns an empty list. A drive that throws while
 * being checked is skipped.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using PrivaVex.BootRepair.Models;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Finds Windows installations on the mounted fixed volumes by their boot images
/// (<c>\Windows\System32\winload.efi</c>, <c>winload.exe</c>, <c>ntoskrnl.exe</c>) and reads
/// their versions from the PE version resources. Read-only.
/// </summary>
public sealed class WindowsInstallScanner
{
    private readonly VolumeResolver _resolver;

    /// <summary>Creates the scanner; <paramref name="resolver"/> maps each install's volume to its disk.</summary>
    public WindowsInstallScanner(VolumeResolver resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    /// <summary>Returns one entry per fixed volume whose Windows\System32 holds a loader or the kernel.</summary>
    public IReadOnlyList<WindowsInstall> Scan()
    {
        var installs = new List<WindowsInstall>();
        // The root of the running Windows folder, such as "C:\", has the same trailing backslash
        // as DriveInfo.Name, so the two compare directly further down.
        string? runningRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return installs;
        }

        foreach (DriveInfo drive in drives)
        {
            // DriveType and IsReady can throw for a drive that vanishes or denies access, so such
            // a drive is skipped and the rest are still scanned.
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                {
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            string windowsDirectory = Path.Combine(drive.Name, "Windows");
            string system32 = Path.Combine(windowsDirectory, "System32");
            string? winLoadEfi = ExistingFile(Path.Combine(system32, "winload.efi"));
            string? winLoadExe = ExistingFile(Path.Combine(system32, "winload.exe"));
            string? ntosKrnl = ExistingFile(Path.Combine(system32, "ntoskrnl.exe"));
            // Any one of the three images is enough to count the drive as an install.
            if (winLoadEfi is null && winLoadExe is null && ntosKrnl is null)
            {
                continue;
            }

            // "C:\" becomes "C:", the bare drive form that ResolveDeviceReferenceToDiskNumber
            // accepts.
            string driveLetter = drive.Name.TrimEnd('\\');
            // The loader version is read from winload.efi when it exists and from winload.exe
            // otherwise. DiskNumber stays null when the resolver cannot query the volume.
            installs.Add(new WindowsInstall
            {
                DriveLetter = driveLetter,
                WindowsDirectory = windowsDirectory,
                WinLoadEfiPath = winLoadEfi,
                WinLoadExePath = winLoadExe,
                NtosKrnlPath = ntosKrnl,
                WinLoadVersion = FileVersion(winLoadEfi ?? winLoadExe),
                NtosKrnlVersion = FileVersion(ntosKrnl),
                IsRunningInstall = string.Equals(runningRoot, drive.Name, StringComparison.OrdinalIgnoreCase),
                DiskNumber = _resolver.ResolveDeviceReferenceToDiskNumber(driveLetter),
            });
        }

        return installs;
    }

    /// <summary>
    /// A missing file yields null, which is how the record marks an absent image.
    /// </summary>
    private static string? ExistingFile(string path) => File.Exists(path) ? path : null;

    /// <summary>"10.0.26100.2605" from the file's fixed version info; empty when unreadable.</summary>
    private static string FileVersion(string? path)
    {
        if (path is null)
        {
            return string.Empty;
        }

        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            // Version 0.0 means the file has no usable version resource and gives an empty string.
            // Otherwise the four parts are joined with invariant digits, for example 10, 0, 26100,
            // 2605 gives "10.0.26100.2605".
            return info.FileMajorPart == 0 && info.FileMinorPart == 0
                ? string.Empty
                : string.Join('.', new[] { info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart }.Select(part => part.ToString(CultureInfo.InvariantCulture)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
