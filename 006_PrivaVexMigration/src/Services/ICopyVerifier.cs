using PrivaVex.Core.Configuration;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Verifies that a migration copy completed correctly, optionally running chkdsk.
/// </summary>
public interface ICopyVerifier
{
    /// <summary>Runs verification for a previously executed migration plan.</summary>
    /// <param name="plan">The executed migration plan.</param>
    /// <param name="segments">Copy segments that were written.</param>
    /// <param name="targetDevicePath">Device path of the target disk.</param>
    /// <param name="mode">Requested verification mode.</param>
    /// <param name="targetLetter">Drive letter of the target system partition, when assigned.</param>
    /// <param name="runChkdsk">Whether to run chkdsk on the target system partition.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The verification result.</returns>
    Task<CopyVerificationResult> VerifyAsync(
        MigrationPlan plan,
        IReadOnlyList<CopySegment> segments,
        string targetDevicePath,
        CloneVerifyMode mode,
        char? targetLetter = null,
        bool runChkdsk = false,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default);
}
