/*
 * Immutable snapshot of download progress, set once through an object initializer.
 */
namespace PrivaVex.Core.Services
{
    public sealed class OblavioDeskProgressReport
    {
        public double Percentage { get; init; }
        public long BytesDownloaded { get; init; }
        /// <summary>
        /// Nullable, so the total can be omitted.
        /// </summary>
        public long? TotalBytes { get; init; }
        public string Status { get; init; } = string.Empty;
    }
}
