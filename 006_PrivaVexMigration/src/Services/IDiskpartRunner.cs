using PrivaVex.Core.Diagnostics;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Runs DiskPart driven by generated script text.
/// </summary>
public interface IDiskpartRunner
{
    /// <summary>
    /// Runs the DiskPart script and returns the captured process result.
    /// </summary>
    /// <param name="script">DiskPart script text (a sequence of diskpart commands).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The process result.</returns>
    Task<ProcessResult> RunScriptAsync(string script, CancellationToken ct = default);
}
