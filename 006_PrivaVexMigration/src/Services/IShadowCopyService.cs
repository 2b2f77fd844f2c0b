using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Creates and removes VSS shadow copies covering the volumes of a source disk.
/// </summary>
public interface IShadowCopyService
{
    /// <summary>
    /// Creates a shadow copy set covering the volumes on the source disk.
    /// </summary>
    /// <param name="source">Source disk layout whose partitions get shadows.</param>
    /// <param name="createdSink">
    /// Optional sink that receives <see cref="ShadowCopyInfo"/> entries as they are created.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The created shadow copy set.</returns>
    Task<ShadowCopySet> CreateAsync(
        DiskLayout source,
        IList<ShadowCopyInfo>? createdSink = null,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes all shadows in the given set.
    /// </summary>
    /// <param name="set">The shadow copy set to delete.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Failure descriptions for shadows that could not be deleted.</returns>
    Task<IReadOnlyList<string>> DeleteAllAsync(ShadowCopySet set, CancellationToken ct = default);
}
