/*
 * Defines the settings, progress reports and outcome records for one disk migration run.
 * MigrationExecutionOptions bundles the source and target layouts with a plan and copy choices.
 * Its Validate method checks them in order and returns the first refusal message, or null when the
 * run may go ahead. MigrationProgress describes the current phase and copy throughput,
 * MigrationStepLog records one phase's outcome, and MigrationExecutionResult gathers the final
 * status, step logs, warnings and target state.
 */
using PrivaVex.Core.Configuration;
using System.Collections.Generic;

namespace PrivaVex.Migration.Models;

public enum MigrationCloneMode
{
    GrowWindowsToFill,
    MatchSourceLayout
}

public enum MigrationCopyMode
{
    UsedSpaceOnly,
    SectorBySector
}

public enum MigrationPhase
{
    Idle,
    Preflight,
    Layout,
    Shadow,
    Copy,
    Extend,
    Boot,
    Verify,
    Cleanup,
    Done
}

public enum MigrationRunStatus
{
    Succeeded,
    Failed,
    Cancelled
}

public sealed class MigrationExecutionOptions
{
    public const string EraseToken = "ERASE";

    public required DiskLayout Source { get; init; }

    public required DiskLayout Target { get; init; }

    public required MigrationPlan Plan { get; init; }

    public MigrationCopyMode CopyMode { get; init; }

    public char? TemporaryLetter { get; init; }

    public string? EraseConfirmation { get; init; }

    public CloneOptions Clone { get; init; } = new();

    /// <summary>
    /// Trims surrounding whitespace, then compares case-sensitively, so " ERASE " confirms but
    /// "erase" does not; a null confirmation never confirms.
    /// </summary>
    public bool IsEraseConfirmed => string.Equals(EraseConfirmation?.Trim(), EraseToken, System.StringComparison.Ordinal);

    /// <summary>
    /// The checks run in a fixed order and the first failure wins, so an unconfirmed erase is
    /// reported even when source and target are the same disk.
    /// </summary>
    public string? Validate()
    {
        if (!IsEraseConfirmed)
        {
            return "Migration refused: type ERASE to confirm that the target disk will be erased.";
        }

        // The fallback text covers a plan with no refusal reason that is still unusable, such as
        // one with zero partitions.
        if (Plan.IsRefused || !Plan.IsSuccess)
        {
            return "Migration refused: " + (Plan.RefusalReason ?? "the plan is not usable.");
        }

        // Only disk numbers are compared, so a plan built for any other disk pair is rejected even
        // if the layouts look alike.
        if (Plan.Source.Number != Source.Number || Plan.Target.Number != Target.Number)
        {
            return "Migration refused: the plan was not built for the supplied source and target disks.";
        }

        // A sector copy needs a source extent for every partition, so this check depends on the
        // plan's per-partition data.
        if (CopyMode == MigrationCopyMode.SectorBySector && !Plan.SupportsSectorBySector)
        {
            return "Migration refused: a sector-by-sector copy was requested, but the plan does not define a full source extent for every partition.";
        }

        if (Source.Number == Target.Number)
        {
            return "Migration refused: source and target are the same disk.";
        }

        // Equal sizes pass; the target must hold at least the whole source size, whatever the copy
        // mode.
        if (Target.TotalBytes < Source.TotalBytes)
        {
            return "Migration refused: the target disk is smaller than the source disk.";
        }

        return null;
    }
}

public sealed record MigrationProgress
{
    public MigrationPhase Phase { get; init; } = MigrationPhase.Idle;

    public string Message { get; init; } = string.Empty;

    public double OverallPercent { get; init; }

    public double CurrentPartPercent { get; init; }

    public int PartitionOrder { get; init; }

    public int PartitionCount { get; init; }

    public long BytesCopied { get; init; }

    public long TotalBytes { get; init; }

    public double MegabytesPerSecond { get; init; }

    public System.TimeSpan? Remaining { get; init; }

    public bool IsUsedSpace { get; init; }
}

public sealed record MigrationStepLog(
    MigrationPhase Phase,
    bool Success,
    string Message);

public sealed class MigrationExecutionResult
{
    public const string PartialTargetState = "partial — re-run re-cleans";

    public const string CompleteTargetState = "complete";

    public const string UnexpectedFailureReason = "The migration failed unexpectedly. See the run log for details.";

    public MigrationRunStatus Status { get; init; }

    public string TargetState { get; init; } = string.Empty;

    public string? FailureReason { get; init; }

    public string? LogPath { get; init; }

    public IReadOnlyList<MigrationStepLog> Steps { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public bool Succeeded => Status == MigrationRunStatus.Succeeded;

    public bool Cancelled => Status == MigrationRunStatus.Cancelled;
}
