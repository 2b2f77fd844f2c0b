namespace PrivaVex.BootRepair.Services
{
    /// <summary>
    /// Raw sector access to physical disks by disk number.
    /// </summary>
    public interface IDiskSectorReader
    {
        /// <summary>
        /// All members share one disk number, so callers can test it here before querying size,
        /// sector size or bytes.
        /// </summary>
        bool Exists(int diskNumber);

        /// <summary>Total disk size in bytes, or null if it can't be determined.</summary>
        long? GetSize(int diskNumber);

        /// <summary>Logical sector size.</summary>
        uint GetBytesPerSector(int diskNumber);

        /// <summary>Raw byte read at the given disk offset; null when the read fails.</summary>
        byte[]? Read(int diskNumber, long offset, int length);
    }
}
