using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Validates a candidate source/target migration pair against preflight rules.
/// </summary>
public interface IPreflightValidator
{
    /// <summary>
    /// Validates a source/target pair and produces a preflight result.
    /// </summary>
    /// <param name="source">Source disk layout.</param>
    /// <param name="target">Target disk layout.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The preflight result.</returns>
    Task<PreflightResult> ValidateAsync(DiskLayout source, DiskLayout target, CancellationToken ct = default);
}
