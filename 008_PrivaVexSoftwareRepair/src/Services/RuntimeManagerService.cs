using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using PrivaVex.Core.Diagnostics;
using PrivaVex.SoftwareRepair.Models;

namespace PrivaVex.SoftwareRepair.Services;

/// <summary>
/// Audits and installs the runtimes other programs need: the Visual C++ 2015-2022
/// redistributables and the .NET 8 Desktop Runtime. Installers come from an offline folder
/// when it holds them, otherwise from winget.
/// </summary>
public sealed class RuntimeManagerService
{
    private const string VcX64Id = "vcredist-x64";
    private const string VcX86Id = "vcredist-x86";
    private const string DesktopRuntime8Id = "windowsdesktop-8-x64";
    private const string SilentArguments = "/install /quiet /norestart";
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

    private readonly ProcessRunner _runner;

    /// <summary>Creates the service; a runner tagged <c>runtimes</c> is made when <paramref name="runner"/> is null.</summary>
    public RuntimeManagerService(ProcessRunner? runner) =>
        _runner = runner ?? new ProcessRunner("runtimes");

    /// <summary>The runtimes audited, not yet checked.</summary>
    public IReadOnlyList<RuntimePackageInfo> GetMonitoredPackages() =>
    [
        new RuntimePackageInfo { Id = VcX64Id, Name = "Microsoft Visual C++ 2015-2022 Redistributable (x64)", InstallerFileName = "vc_redist.x64.exe", WingetId = "Microsoft.VCRedist.2015+.x64" },
        new RuntimePackageInfo { Id = VcX86Id, Name = "Microsoft Visual C++ 2015-2022 Redistributable (x86)", InstallerFileName = "vc_redist.x86.exe", WingetId = "Microsoft.VCRedist.2015+.x86" },
        new RuntimePackageInfo { Id = DesktopRuntime8Id, Name = ".NET 8 Desktop Runtime (x64)", InstallerFileName = "windowsdesktop-runtime-8.*-win-x64.exe", WingetId = "Microsoft.DotNet.DesktopRuntime.8" },
    ];

    /// <summary>
    /// Sets <see cref="RuntimePackageInfo.IsInstalled"/>, its state badge and its version
    /// message: Visual C++ from its Runtimes registry key, .NET from <c>dotnet --list-runtimes</c>.
    /// </summary>
    public async Task AuditPackageStatusAsync(RuntimePackageInfo pkg, CancellationToken ct)
    {
        string? version = pkg.Id switch
        {
            VcX64Id => ReadVcRuntimeVersion("x64"),
            VcX86Id => ReadVcRuntimeVersion("x86"),
            DesktopRuntime8Id => FindRuntimeVersion(await ListDotnetRuntimesAsync(ct), "Microsoft.WindowsDesktop.App", 8),
            _ => throw new ArgumentOutOfRangeException(nameof(pkg), pkg.Id, "Unknown runtime package."),
        };

        pkg.IsInstalled = version is not null;
        pkg.StateBadge = version is null ? "Missing" : "Installed";
        pkg.StatusMessage = version is null ? "Not found on this PC." : $"Version {version}";
    }

    /// <summary>
    /// Runs the package's installer silently from <paramref name="offlineDirectory"/> when it
    /// holds one, otherwise installs the package through winget.
    /// </summary>
    /// <param name="pkg">The package to install.</param>
    /// <param name="offlineDirectory">Folder with downloaded installers; empty for none.</param>
    /// <param name="log">Receives what is run.</param>
    /// <param name="ct">Cancels the running installer.</param>
    public async Task<(bool Success, string Message)> InstallPackageAsync(RuntimePackageInfo pkg, string offlineDirectory, Action<string> log, CancellationToken ct)
    {
        string? installer = Directory.Exists(offlineDirectory)
            ? Directory.GetFiles(offlineDirectory, pkg.InstallerFileName).OrderDescending(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
            : null;
        if (installer is not null)
        {
            log($"> {installer} {SilentArguments}");
            return DescribeInstallerExit(await _runner.RunAsync(installer, SilentArguments, InstallTimeout, ct));
        }

        if (!string.IsNullOrWhiteSpace(offlineDirectory))
            log($"{pkg.InstallerFileName} is not in {offlineDirectory}; installing through winget.");

        string arguments = $"install --id {pkg.WingetId} --exact --silent --accept-package-agreements --accept-source-agreements";
        log($"> winget {arguments}");
        try
        {
            var result = await _runner.RunAsync("winget", arguments, InstallTimeout, ct);
            return result.ExitCode == 0 && !result.TimedOut
                ? (true, "Installed through winget.")
                : (false, ProcessResultText.DescribeFailure(result));
        }
        catch (Win32Exception)
        {
            return (false, $"winget is not available; put {pkg.InstallerFileName} in the offline folder.");
        }
    }

    /// <summary>
    /// The newest version of runtime <paramref name="name"/> with major version
    /// <paramref name="major"/> in <c>dotnet --list-runtimes</c> output, whose lines read
    /// "name version [folder]". Null when there is none.
    /// </summary>
    public static string? FindRuntimeVersion(string listOutput, string name, int major) =>
        ProcessResultText.Lines(listOutput)
            .Select(l => l.Split(' ', 3))
            .Where(p => p.Length >= 2 && p[0] == name)
            .Select(p => (Text: p[1], Version: Version.TryParse(p[1].Split('-')[0], out var v) ? v : null))
            .Where(x => x.Version?.Major == major)
            .OrderByDescending(x => x.Version)
            .Select(x => x.Text)
            .FirstOrDefault();

    /// <summary>
    /// Reads a Windows Installer style exit code: 0 installed, 3010 installed with a restart
    /// pending, 1638 a newer version already present; anything else failed.
    /// </summary>
    public static (bool Success, string Message) DescribeInstallerExit(ProcessResult result) => result switch
    {
        { TimedOut: true } => (false, "The installer did not finish in time."),
        { ExitCode: 0 } => (true, "Installed."),
        { ExitCode: 3010 } => (true, "Installed; restart Windows to finish."),
        { ExitCode: 1638 } => (true, "A newer version is already installed."),
        _ => (false, ProcessResultText.DescribeFailure(result)),
    };

    private async Task<string> ListDotnetRuntimesAsync(CancellationToken ct)
    {
        try
        {
            return (await _runner.RunAsync("dotnet", "--list-runtimes", ListTimeout, ct)).StdOut;
        }
        catch (Win32Exception)
        {
            // No dotnet host on the PATH means no .NET runtime is installed.
            return string.Empty;
        }
    }

    /// <summary>
    /// The Version value of the redistributable's Runtimes key when its Installed value is 1,
    /// looked up in the 32-bit and 64-bit registry views.
    /// </summary>
    private static string? ReadVcRuntimeVersion(string architecture)
    {
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = baseKey.OpenSubKey($@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\{architecture}");
            if (key?.GetValue("Installed") is int installed && installed == 1)
                return (key.GetValue("Version") as string)?.TrimStart('v') ?? "unknown";
        }

        return null;
    }
}
