using System.Runtime.InteropServices;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Read-only checks run before anything is written: the hard target rules
/// (<see cref="TargetDiskRules"/>), what holds the target disk in use, and the source's
/// BitLocker state. The migration may proceed only with no refusal and no blocking lock.
/// </summary>
public sealed class PreflightValidator : IPreflightValidator
{
    /// <summary>The line reported for each rule that passes, in <see cref="TargetDiskRules"/> order.</summary>
    private static readonly (TargetRuleKind Kind, string Passed)[] RuleChecks =
    [
        (TargetRuleKind.SourceHasNoWindowsInstallation, "The source disk holds a Windows installation."),
        (TargetRuleKind.TargetIsDynamicDisk, "The target is a basic disk."),
        (TargetRuleKind.TargetIs4KNative, "The target uses 512-byte or 512e sectors."),
        (TargetRuleKind.TargetIsToolkitInstallDisk, "The target is not the disk this toolkit runs from."),
        (TargetRuleKind.SectorSizeMismatch, "Source and target sector sizes match."),
        (TargetRuleKind.GptSourceToMbrTargetTooManyPartitions, "The target's partition style can hold every source partition."),
        (TargetRuleKind.TargetHoldsVirtualDiskFiles, "The target holds no virtual disk files."),
        (TargetRuleKind.TargetSmallerThanSource, "The target is at least as large as the source."),
    ];

    /// <summary>Files Windows keeps open on a volume it pages or hibernates to.</summary>
    private static readonly string[] SystemFiles = ["pagefile.sys", "swapfile.sys", "hiberfil.sys"];

    private readonly Func<int?> _toolkitInstallDisk;

    /// <summary>Initializes a validator that resolves the toolkit's own disk.</summary>
    public PreflightValidator()
        : this(TargetDiskRules.ResolveToolkitInstallDiskNumber)
    {
    }

    /// <summary>Initializes a validator with an injectable toolkit-disk lookup (unit-tested).</summary>
    public PreflightValidator(Func<int?> toolkitInstallDisk)
    {
        _toolkitInstallDisk = toolkitInstallDisk ?? throw new ArgumentNullException(nameof(toolkitInstallDisk));
    }

    /// <summary>
    /// The size-compatibility rule: a target smaller than the source is refused.
    /// </summary>
    /// <param name="source">Source disk layout.</param>
    /// <param name="target">Target disk layout.</param>
    /// <returns>The refusal text; <see langword="null"/> when the target is large enough.</returns>
    public static string? BuildSizeRefusal(DiskLayout source, DiskLayout target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        return target.TotalBytes >= source.TotalBytes
            ? null
            : $"The target disk ({target.TotalSizeText}) is smaller than the source disk ({source.TotalSizeText}). "
              + "Migration never truncates partitions; choose a target of equal or larger size.";
    }

    /// <inheritdoc />
    public Task<PreflightResult> ValidateAsync(DiskLayout source, DiskLayout target, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // The file scans and the WMI query are synchronous, so they run off the caller's thread.
        return Task.Run(() => Validate(source, target), ct);
    }

    private PreflightResult Validate(DiskLayout source, DiskLayout target)
    {
        var checks = new List<string>();
        var warnings = new List<string>();
        var locks = new List<PreflightLock>();

        IReadOnlyList<TargetRuleRefusal> refusals = TargetDiskRules.Evaluate(
            source, target, _toolkitInstallDisk(), VirtualDiskFileScanner.FindVirtualDiskFiles(target));
        foreach ((TargetRuleKind kind, string passed) in RuleChecks)
        {
            TargetRuleRefusal? refusal = refusals.FirstOrDefault(r => r.Kind == kind);
            checks.Add(refusal is null ? "Passed: " + passed : "Refused: " + refusal.Message);
        }

        if (target.IsSystemDisk)
        {
            locks.Add(new PreflightLock("The target disk holds the running Windows system and cannot be erased.", Blocking: true));
        }

        foreach (VolumeInfo volume in target.Volumes.Where(v => v.HasLetter && !string.IsNullOrWhiteSpace(v.RootPath)))
        {
            string? inUse = SystemFiles.FirstOrDefault(name => IsHeldOpen(Path.Combine(volume.RootPath, name)));
            locks.Add(inUse is not null
                ? new PreflightLock($"Volume {volume.Letter} on the target holds {inUse}, which Windows keeps open; move it off the target disk first.", Blocking: true)
                : new PreflightLock($"Volume {volume.Letter} on the target is mounted; close every file open on it before the disk is erased.", Blocking: false));
        }

        if (target.Partitions.Count > 0)
        {
            warnings.Add($"The target disk holds {target.Partitions.Count} partition(s); all of them will be erased.");
        }

        (bool bitLocker, string? bitLockerSummary) = ReadBitLocker(source, checks);
        if (bitLocker)
        {
            warnings.Add(bitLockerSummary + " Suspend BitLocker before migrating and check the encryption state on the new disk afterwards.");
        }

        bool canProceed = refusals.Count == 0 && !locks.Any(l => l.Blocking);
        return new PreflightResult
        {
            TargetRefusals = refusals,
            Locks = locks,
            TargetLargeEnough = BuildSizeRefusal(source, target) is null,
            BitLockerDetected = bitLocker,
            BitLockerSummary = bitLockerSummary,
            Warnings = warnings,
            Checks = checks,
            CanProceed = canProceed,
            RefusalReason = canProceed
                ? null
                : refusals.FirstOrDefault()?.Message ?? locks.First(l => l.Blocking).Description,
        };
    }

    /// <summary>
    /// An existing file that cannot be opened even for reading is held open by Windows; a stale
    /// copy left behind opens normally.
    /// </summary>
    private static bool IsHeldOpen(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the BitLocker state of the source's lettered volumes from the
    /// <c>Win32_EncryptableVolume</c> WMI class (ProtectionStatus 1 = protected,
    /// ConversionStatus 0 = fully decrypted).
    /// </summary>
    private static (bool Detected, string? Summary) ReadBitLocker(DiskLayout source, List<string> checks)
    {
        var letters = new HashSet<string>(
            source.Volumes.Where(v => v.HasLetter).Select(v => v.Letter), StringComparer.OrdinalIgnoreCase);
        if (letters.Count == 0)
        {
            return (false, null);
        }

        var encrypted = new List<string>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume");
            using System.Management.ManagementObjectCollection volumes = searcher.Get();
            foreach (System.Management.ManagementObject volume in volumes)
            {
                using (volume)
                {
                    string? letter = volume["DriveLetter"] as string;
                    bool on = Convert.ToUInt32(volume["ProtectionStatus"] ?? 0u) == 1
                        || Convert.ToUInt32(volume["ConversionStatus"] ?? 0u) != 0;
                    if (letter is not null && letters.Contains(letter) && on)
                    {
                        encrypted.Add(letter);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException
                                       or COMException or InvalidCastException or PlatformNotSupportedException)
        {
            checks.Add("The BitLocker state of the source volumes could not be read.");
            return (false, null);
        }

        if (encrypted.Count == 0)
        {
            checks.Add("Passed: BitLocker is off on every source volume.");
            return (false, null);
        }

        encrypted.Sort(StringComparer.OrdinalIgnoreCase);
        return (true, "BitLocker is on for " + string.Join(", ", encrypted) + ".");
    }
}
