using System.Linq;

namespace PrivaVex.BootRepair.Models;

/// <summary>
/// One Windows installation found on a drive. Identity comes from the winload
/// and ntoskrnl PE version resources, never from the directory name.
/// </summary>
public sealed class WindowsInstall
{
    /// <summary>Drive holding this installation, e.g. "C:".</summary>
    public string DriveLetter { get; init; } = string.Empty;

    public string WindowsDirectory { get; init; } = string.Empty;

    /// <summary>Present when \Windows\System32\winload.efi exists (64-bit UEFI).</summary>
    public string? WinLoadEfiPath { get; init; }

    /// <summary>Present when \Windows\System32\winload.exe exists (BIOS or 32-bit UEFI).</summary>
    public string? WinLoadExePath { get; init; }

    /// <summary>Present when \Windows\System32\ntoskrnl.exe exists.</summary>
    public string? NtosKrnlPath { get; init; }

    /// <summary>PE version line of the loader in use, empty when unreadable.</summary>
    public string WinLoadVersion { get; init; } = string.Empty;

    public string NtosKrnlVersion { get; init; } = string.Empty;

    /// <summary>
    /// Set for the installation the tool is running from; Display adds " (running)".
    /// </summary>
    public bool IsRunningInstall { get; init; }

    /// <summary>Disk number this volume lives on, when it could be mapped.</summary>
    public int? DiskNumber { get; init; }

    /// <summary>
    /// These flags only reflect whether the paths were set, not whether the files can be read.
    /// </summary>
    public bool HasWinLoadEfi => WinLoadEfiPath is not null;

    public bool HasWinLoadExe => WinLoadExePath is not null;

    public bool HasNtosKrnl => NtosKrnlPath is not null;

    /// <summary>"C: (running) — 10.0.26100.2605".</summary>
    public string Display
    {
        get
        {
            string suffix = IsRunningInstall ? " (running)" : string.Empty;
            // Prefers the kernel version, then the loader version, then the fixed text "version
            // unknown".
            string version = !string.IsNullOrEmpty(NtosKrnlVersion)
                ? NtosKrnlVersion
                : (!string.IsNullOrEmpty(WinLoadVersion) ? WinLoadVersion : "version unknown");
            return $"{DriveLetter}{suffix} — {version}";
        }
    }
}
