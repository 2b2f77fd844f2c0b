using System.Linq;

namespace PrivaVex.BootRepair.Models;

/// <summary>Outcome of one repair step, streamed to the UI as steps complete.</summary>
public sealed class RepairStepResult
{
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Skipped steps count as done in AllSucceeded even when Success is false.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>True when the step was intentionally not executed (destructive option not selected).</summary>
    public bool Skipped { get; init; }

    public string Detail { get; init; } = string.Empty;

    public IReadOnlyList<string> Output { get; init; } = Array.Empty<string>();
}

/// <summary>Full record of a repair run, persisted for later review.</summary>
public sealed class RepairReport
{
    public IReadOnlyList<RepairStepResult> Steps { get; init; } = Array.Empty<RepairStepResult>();

    /// <summary>
    /// True for an empty run, and for a run where every step was skipped.
    /// </summary>
    public bool AllSucceeded => Steps.All(s => s.Success || s.Skipped);

    /// <summary>
    /// False for an empty run or when every step was skipped.
    /// </summary>
    public bool AnyExecuted => Steps.Any(s => !s.Skipped);
}

/// <summary>
/// What the caller permits beyond the safe, non-destructive repair steps.
/// Destructive commands are never assembled without an explicit option here.
/// </summary>
public sealed class RepairOptions
{
    /// <summary>
    /// Permit repairs that rewrite the GPT partition layout. Off by default.
    /// </summary>
    public bool AllowDestructiveGptRewrite { get; init; }
}
