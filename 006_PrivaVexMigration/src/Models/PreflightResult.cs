/*
 * Holds the outcome of checks run before a migration: target rule refusals, volume locks,
 * BitLocker findings, warnings and check descriptions. HasBlockingLocks is true when any lock is
 * blocking, while CanProceed and RefusalReason are stored as given rather than derived here.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivaVex.Migration.Models;

public sealed record PreflightLock(string Description, bool Blocking);

public sealed class PreflightResult
{
    public IReadOnlyList<TargetRuleRefusal> TargetRefusals { get; init; } = System.Array.Empty<TargetRuleRefusal>();

    public IReadOnlyList<PreflightLock> Locks { get; init; } = System.Array.Empty<PreflightLock>();

    public bool HasBlockingLocks => Locks.Any(l => l.Blocking);

    public bool TargetLargeEnough { get; init; }

    public bool BitLockerDetected { get; init; }

    public string? BitLockerSummary { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> Checks { get; init; } = System.Array.Empty<string>();

    public bool CanProceed { get; init; }

    public string? RefusalReason { get; init; }
}
