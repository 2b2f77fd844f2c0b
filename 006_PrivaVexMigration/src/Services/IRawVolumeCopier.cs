using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Copies RAW volumes for migration.
/// </summary>
public interface IRawVolumeCopier
{
    /// <summary>
    /// Copies the described region from the source to the destination.
    /// </summary>
    /// <param name="request">The copy parameters.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The copy result.</returns>
    Task<RawCopyResult> CopyAsync(
        RawCopyRequest request,
        IProgress<RawCopyProgress>? progress = null,
        CancellationToken ct = default);
}
