namespace PrivaVex.Core.Diagnostics;

/// <summary>
/// The outcome of one <see cref="ProcessRunner.RunAsync"/> call.
/// Immutable: assign only via object initializer.
/// </summary>
public sealed class ProcessResult
{
    /// <summary>The process exit code, or -1 when the run timed out and was killed.</summary>
    public int ExitCode { get; init; }

    /// <summary>Standard output, one line per line read; empty when there was none.</summary>
    public string StdOut { get; init; } = string.Empty;

    /// <summary>Standard error, one line per line read; empty when there was none.</summary>
    public string StdErr { get; init; } = string.Empty;

    /// <summary>True when the process outlived its timeout and was killed.</summary>
    public bool TimedOut { get; init; }
}
