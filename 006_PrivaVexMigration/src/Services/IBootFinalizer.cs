using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Finalizes boot records on a target disk after cloning.
/// </summary>
public interface IBootFinalizer
{
    /// <summary>Applies all requested boot-finalize steps to the target disk.</summary>
    /// <param name="request">What to finalize and how.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The finalize result.</returns>
    Task<BootFinalizeResult> FinalizeAsync(
        BootFinalizeRequest request,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default);
}
