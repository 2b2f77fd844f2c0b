using System.Globalization;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Pure refusal/acceptance rules for choosing a migration target disk.
/// </summary>
/// <remarks>
/// The “target holds virtual disk file(s)” rule depends on file enumeration done by the
/// caller, which passes the resulting file list in. Everything else is a pure function of
/// the two layouts.
/// </remarks>
public static class TargetDiskRules
{
    /// <summary>
    /// Maximum number of <see cref="PartitionStyle.Mbr"/> <em>primary</em> partitions; an MBR
    /// target is limited to four.
    /// </summary>
    public const int MbrMaxPrimaryPartitions = 4;

    /// <summary>
    /// Evaluates every hard refusal rule against a source disk and a candidate target,
    /// returning them in a fixed order.
    /// </summary>
    /// <param name="source">The resolved source layout.</param>
    /// <param name="target">The resolved target candidate.</param>
    /// <param name="toolkitInstallDiskNumber">
    /// The physical disk number hosting the directory this process is running from, or
    /// <see langword="null"/> when it cannot be determined — which skips the “target is the
    /// toolkit’s own disk” rule rather than refusing on missing data.
    /// </param>
    /// <param name="virtualDiskFiles">
    /// Pre-enumerated virtual-disk file names held by the candidate.
    /// <see langword="null"/> or an empty list means none were found.
    /// </param>
    /// <returns>The refusals in evaluation order; an empty list means the target is acceptable.</returns>
    public static IReadOnlyList<TargetRuleRefusal> Evaluate(
        DiskLayout source,
        DiskLayout target,
        int? toolkitInstallDiskNumber = null,
        IReadOnlyList<string>? virtualDiskFiles = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Every rule is evaluated without an early return, so the caller can show all refusals at
        // once in this fixed order.
        var refusals = new List<TargetRuleRefusal>();

        // This rule concerns the source, yet it is reported per target so that any selection with
        // a non-Windows source is refused.
        if (!source.HasWindowsInstallation)
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.SourceHasNoWindowsInstallation,
                "The source disk does not contain a Windows installation. Migration copies the Windows disk only; select the disk that holds Windows."));
        }

        if (target.IsDynamicDisk)
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.TargetIsDynamicDisk,
                "The target disk is a Windows dynamic disk (LDM). Dynamic disks cannot be a migration target; convert it to a basic disk first."));
        }

        if (target.Is4KNative)
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.TargetIs4KNative,
                "The target disk uses 4096-byte native (4Kn) logical sectors. A raw clone requires a 512-byte or 512e target."));
        }

        // A null disk number skips this rule instead of refusing.
        if (toolkitInstallDiskNumber is { } installDisk && installDisk == target.Number)
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.TargetIsToolkitInstallDisk,
                "The target disk is the disk this toolkit is installed on. Choose a different target disk."));
        }

        // A sector size of 0 counts as unknown and skips this comparison. A 4Kn target is still
        // refused by the rule above.
        if (source.SectorSize != 0
            && target.SectorSize != 0
            && source.SectorSize != target.SectorSize)
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.SectorSizeMismatch,
                $"The source disk uses {source.SectorSize}-byte sectors but the target uses {target.SectorSize}-byte sectors; a raw clone requires matching sector sizes."));
        }

        // Only the GPT-to-MBR direction is limited, and every source partition counts. For
        // example, 5 partitions against the limit of 4 is refused.
        if (source.Style == PartitionStyle.Gpt
            && target.Style == PartitionStyle.Mbr
            && source.Partitions.Count > MbrMaxPrimaryPartitions)
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.GptSourceToMbrTargetTooManyPartitions,
                $"The source is a GPT disk with {source.Partitions.Count} partitions, but the target is an MBR disk, which can hold at most {MbrMaxPrimaryPartitions} primary partitions."));
        }

        // A null or empty list both mean no virtual disk files.
        if (virtualDiskFiles is { Count: > 0 })
        {
            refusals.Add(new TargetRuleRefusal(
                TargetRuleKind.TargetHoldsVirtualDiskFiles,
                "The target disk holds virtual disk file(s) that other software uses: "
                + FormatFileList(virtualDiskFiles)
                + ". Erasing this disk would destroy them; move or detach the files, or choose another target."));
        }

        // PreflightValidator holds the size-compatibility rule.
        string? sizeRefusal = PreflightValidator.BuildSizeRefusal(source, target);
        // The size rule always comes last in the list.
        if (sizeRefusal is not null)
        {
            refusals.Add(new TargetRuleRefusal(TargetRuleKind.TargetSmallerThanSource, sizeRefusal));
        }

        return refusals;
    }

    /// <summary>
    /// Convenience form of <see cref="Evaluate"/> for callers that only need a yes/no.
    /// </summary>
    /// <param name="source">The resolved source layout.</param>
    /// <param name="target">The resolved target candidate.</param>
    /// <param name="toolkitInstallDiskNumber">See <see cref="Evaluate"/>.</param>
    /// <param name="virtualDiskFiles">See <see cref="Evaluate"/>.</param>
    /// <returns><see langword="true"/> when no refusal rule fires.</returns>
    public static bool IsAcceptable(
        DiskLayout source,
        DiskLayout target,
        int? toolkitInstallDiskNumber = null,
        IReadOnlyList<string>? virtualDiskFiles = null) =>
        Evaluate(source, target, toolkitInstallDiskNumber, virtualDiskFiles).Count == 0;

    private static string FormatFileList(IReadOnlyList<string> files)
    {
        const int maxListed = 5;
        List<string> listed = files.Take(maxListed).ToList();
        int remaining = files.Count - listed.Count;
        // With 7 files, the text lists the first 5 followed by "(and 2 more)".
        return remaining > 0
            ? string.Join(", ", listed) + $" (and {remaining.ToString(CultureInfo.InvariantCulture)} more)"
            : string.Join(", ", listed);
    }

    /// <summary>
    /// Resolves the physical disk hosting this process’ directory, for the caller to pass as
    /// <c>toolkitInstallDiskNumber</c>.
    /// </summary>
    /// <returns>The disk number, or <see langword="null"/> if it cannot be determined.</returns>
    public static int? ResolveToolkitInstallDiskNumber() =>
        DiskLayoutReader.TryGetDiskNumberForPath(AppContext.BaseDirectory);
}
