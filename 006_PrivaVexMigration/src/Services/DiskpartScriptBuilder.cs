using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Modern Diskpart scripts only. Do not emit translate, parttype, mbr2gpt, or re-convert
/// commands here by design.
///
/// This is a pure script generator: every member accepts a
/// <see cref="MigrationPlan"/> (or just its parts) and returns a Diskpart script as a
/// <see langword="string"/>. <b>These methods execute nothing</b> - no process is
/// spawned and no disk is touched here.
///
/// Every script line, including the last, is terminated with CRLF (Diskpart reads each
/// <c>/s</c> script line by line). Numerals are formatted with
/// <see cref="CultureInfo.InvariantCulture"/> so a locale can never corrupt a number in
/// a script.
/// </summary>
public static class DiskpartScriptBuilder
{
    /// <summary>The line ending used to terminate every Diskpart script line.</summary>
    public const string LineEnding = "\r\n";

    /// <summary>1 MiB in bytes; partition sizes are emitted in whole megabytes.</summary>
    private const long Megabyte = 1024L * 1024L;

    /// <summary>1 KiB in bytes; partition offsets are emitted in whole kilobytes.</summary>
    private const long Kilobyte = 1024L;

    /// <summary>
    /// GPT attribute value set on a recovery partition: required partition plus no
    /// default drive letter.
    /// </summary>
    private const string RecoveryAttribute = "0x8000000000000001";

    /// <summary>
    /// Builds the Diskpart script that partitions the target disk to match the planned
    /// layout, in this exact order:
    /// <list type="number">
    /// <item><description><c>select disk N</c> (the target disk)</description></item>
    /// <item><description><c>clean</c></description></item>
    /// <item><description><c>convert gpt</c> or <c>convert mbr</c></description></item>
    /// <item><description><c>create partition ...</c> for every planned partition, in
    /// <see cref="MigrationPlan.Partitions"/> order.</description></item>
    /// <item><description><c>exit</c></description></item>
    /// </list>
    /// Each <c>create partition</c> line carries an explicit <c>offset=</c> equal to the
    /// partition's planned target offset and an explicit <c>size=</c> equal to its planned
    /// target size (offset in KB, size in MB - never byte strings), so
    /// Diskpart is never left to auto-place anything. GPT partitions whose type is not
    /// basic data additionally get an explicit <c>id=</c>: the recovery type plus an
    /// immediate <c>gpt attributes=0x8000000000000001</c> for a recovery partition, the
    /// source type for other partitions, and nothing at all for ESP/MSR (whose
    /// types Diskpart derives from its kind keyword).
    /// </summary>
    /// <param name="plan">The migration plan whose target layout the script recreates.</param>
    /// <returns>The complete script text, each line terminated with CRLF.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> is null.</exception>
    /// <exception cref="InvalidOperationException">
    /// The plan is not usable (refused or empty), or the source partition style is
    /// neither GPT nor MBR.
    /// </exception>
    public static string BuildLayoutScript(MigrationPlan plan)
    {
        // Both checks run before any line is produced, so an unusable plan never yields a script
        // containing clean.
        ArgumentNullException.ThrowIfNull(plan);
        RequireUsable(plan);

        // The target is converted to the source's style. Any other style throws rather than
        // emitting a convert line with no valid keyword.
        string styleKeyword = plan.Source.Style switch
        {
            PartitionStyle.Gpt => "gpt",
            PartitionStyle.Mbr => "mbr",
            _ => throw new InvalidOperationException(
                "The source partition style is not GPT or MBR."),
        };

        // Order matters. Select disk must precede clean so clean wipes the target, and convert
        // comes after clean because a style conversion needs an empty disk.
        List<string> lines = new()
        {
            $"select disk {plan.Target.Number.ToString(CultureInfo.InvariantCulture)}",
            "clean",
            $"convert {styleKeyword}",
        };

        // Partitions are created in plan order. The planner's PartitionNumber values follow that
        // same order, and later scripts select partitions by those numbers.
        foreach (PlannedPartition partition in plan.Partitions)
        {
            AppendCreate(lines, partition);
        }

        lines.Add("exit");
        return Join(lines);
    }

    /// <summary>
    /// Builds the Diskpart script that assigns <paramref name="driveLetter"/> to the
    /// target's grow partition.
    /// </summary>
    public static string BuildAssignLetterScript(MigrationPlan plan, char driveLetter)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Enforces a usable plan first, then requires a grow partition, so a refused plan throws
        // the refusal reason rather than the missing-grow message.
        PlannedPartition grow = RequireGrowPartition(plan);

        // Only the case is normalised, for example 'e' becomes 'E'. The character is not otherwise
        // validated.
        char letter = char.ToUpperInvariant(driveLetter);
        List<string> lines = new()
        {
            $"select disk {plan.Target.Number.ToString(CultureInfo.InvariantCulture)}",
            $"select partition {grow.PartitionNumber.ToString(CultureInfo.InvariantCulture)}",
            $"assign letter={letter}",
            "exit",
        };
        return Join(lines);
    }

    /// <summary>
    /// Builds the Diskpart script that grows the selected volume into the
    /// unallocated space directly after it (<c>extend</c> with no size).
    /// <paramref name="volumeSelector"/> is the volume selector - typically the drive
    /// letter with its colon (<c>E:</c>).
    /// </summary>
    /// <param name="plan">The migration plan supplying the target disk and grow partition.</param>
    /// <param name="volumeSelector">
    /// The volume selector, such as a drive letter (<c>E:</c>).
    /// </param>
    /// <returns>The complete script text, each line terminated with CRLF.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="volumeSelector"/> is empty or whitespace.</exception>
    /// <exception cref="InvalidOperationException">The plan has no grow partition.</exception>
    public static string BuildExtendScript(
        MigrationPlan plan,
        string volumeSelector)
    {
        return BuildExtendScriptCore(
            plan,
            volumeSelector,
            extendFileSystem: false);
    }

    /// <summary>
    /// Builds the Diskpart script that grows the selected volume's file system
    /// (<c>extend filesystem</c>).
    /// </summary>
    public static string BuildExtendFileSystemScript(
        MigrationPlan plan,
        string volumeSelector)
    {
        return BuildExtendScriptCore(
            plan,
            volumeSelector,
            extendFileSystem: true);
    }

    private static string BuildExtendScriptCore(
        MigrationPlan plan,
        string volumeSelector,
        bool extendFileSystem)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A blank selector would emit a bare "select volume" line.
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeSelector);
        // The result is discarded. The call only enforces that the plan is usable and has a grow
        // partition; the selector is not checked against that partition.
        RequireGrowPartition(plan);

        List<string> lines = new()
        {
            $"select disk {plan.Target.Number.ToString(CultureInfo.InvariantCulture)}",
            $"select volume {volumeSelector}",
            extendFileSystem ? "extend filesystem" : "extend",
            "exit",
        };
        return Join(lines);
    }

    /// <summary>
    /// Appends the <c>create partition</c> line for one planned partition. Style
    /// and kind decide the structure keyword, the optional explicit type, and the
    /// follow-up attribute lines; size (whole MB) and offset (whole KB) are always
    /// explicit and rounded up (see <see cref="ToMegabytes"/> and <see cref="ToKilobytes"/>).
    /// </summary>
    private static void AppendCreate(List<string> lines, PlannedPartition partition)
    {
        // Rounds up to whole MB. For example, 1,048,577 bytes emits size=2. With the planner's
        // default 1 MiB alignment, sizes are already exact.
        long sizeMb = ToMegabytes(partition.TargetSizeBytes);
        // Offsets are emitted in KB, so a 1 MiB offset (1,048,576 bytes) becomes offset=1024.
        long offsetKb = ToKilobytes(partition.TargetOffsetBytes);

        if (partition.Style == PartitionStyle.Gpt)
        {
            switch (partition.Kind)
            {
                case PartitionKind.Esp:
                    // Diskpart derives the ESP type from the keyword.
                    lines.Add(CreateLine("efi", sizeMb, offsetKb));
                    break;

                case PartitionKind.Msr:
                    // Diskpart derives the MSR type from the keyword.
                    lines.Add(CreateLine("msr", sizeMb, offsetKb));
                    break;

                case PartitionKind.Recovery:
                    // A recovery partition always gets the fixed recovery type, not its source
                    // TypeGuid.
                    lines.Add(CreateLine("primary", sizeMb, offsetKb)
                        + " id={" + PartitionTypes.Recovery.ToString("D") + "}");
                    // Set the recovery attributes on the new partition immediately.
                    lines.Add("select partition " + partition.PartitionNumber.ToString(CultureInfo.InvariantCulture));
                    lines.Add("gpt attributes=" + RecoveryAttribute);
                    break;

                default:
                    string gptLine = CreateLine("primary", sizeMb, offsetKb);
                    // An empty or basic-data GUID emits no id, leaving diskpart's default primary
                    // type.
                    if (partition.TypeGuid != Guid.Empty
                        && partition.TypeGuid != PartitionTypes.BasicData)
                    {
                        gptLine += " id={" + partition.TypeGuid.ToString("D") + "}";
                    }

                    lines.Add(gptLine);
                    break;
            }

            return;
        }

        // MBR disks.
        if (partition.IsExtendedContainer)
        {
            // Diskpart derives the extended container type from the keyword.
            lines.Add(CreateLine("extended", sizeMb, offsetKb));
            return;
        }

        string keyword = partition.IsLogical ? "logical" : "primary";
        string line = CreateLine(keyword, sizeMb, offsetKb);
        // A zero TypeByte emits no id. Otherwise it is written as two lowercase hex digits, for
        // example 12 becomes "0c".
        if (partition.TypeByte != 0)
        {
            line += " id=" + partition.TypeByte.ToString("x2", CultureInfo.InvariantCulture);
        }

        lines.Add(line);
    }

    /// <summary>Formats one <c>create partition</c> line with explicit size and offset.</summary>
    private static string CreateLine(string kind, long sizeMb, long offsetKb)
    {
        return "create partition " + kind
            + " size=" + sizeMb.ToString(CultureInfo.InvariantCulture)
            + " offset=" + offsetKb.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts bytes to whole megabytes, rounding up.
    /// </summary>
    private static long ToMegabytes(long bytes)
    {
        // Integer ceiling: 1 byte gives 1, 1,048,576 gives 1, and 1,048,577 gives 2. Zero stays 0.
        return (bytes + Megabyte - 1) / Megabyte;
    }

    /// <summary>
    /// Converts bytes to whole kilobytes, rounding up.
    /// </summary>
    private static long ToKilobytes(long bytes)
    {
        // For example, 1,536 bytes gives 2 KB and 1,024 bytes gives 1 KB.
        return (bytes + Kilobyte - 1) / Kilobyte;
    }

    /// <summary>Returns the plan's grow partition, refusing a script for an unusable plan.</summary>
    private static PlannedPartition RequireGrowPartition(MigrationPlan plan)
    {
        RequireUsable(plan);
        return plan.GrowPartition
            ?? throw new InvalidOperationException("The plan has no grow partition.");
    }

    /// <summary>Throws unless the plan is usable as a basis for a script.</summary>
    private static void RequireUsable(MigrationPlan plan)
    {
        if (!plan.IsSuccess)
        {
            // A null RefusalReason on a failing plan is reported as an empty plan.
            throw new InvalidOperationException(
                "A refused or empty migration plan cannot be scripted. "
                + (plan.RefusalReason ?? "The plan has no partitions."));
        }
    }

    /// <summary>Joins script lines, terminating each with <see cref="LineEnding"/>.</summary>
    private static string Join(List<string> lines)
    {
        StringBuilder builder = new();
        foreach (string line in lines)
        {
            // The last line is terminated too, matching the CRLF-per-line rule.
            builder.Append(line).Append(LineEnding);
        }

        return builder.ToString();
    }
}
