namespace PrivaVex.Migration.Services;

/// <summary>
/// Abstraction over a raw byte-addressable stream (device or file) used during cloning.
/// </summary>
public interface IRawDevice : IDisposable
{
    /// <summary>Total length of the device in bytes.</summary>
    long Length { get; }

    /// <summary>
    /// Reads up to <paramref name="count"/> bytes from <paramref name="offset"/> into
    /// <paramref name="buffer"/>.
    /// </summary>
    /// <param name="offset">Zero-based byte offset to start reading from.</param>
    /// <param name="buffer">Destination buffer.</param>
    /// <param name="count">Maximum number of bytes to read.</param>
    /// <returns>Number of bytes actually read.</returns>
    int Read(long offset, byte[] buffer, int count);

    /// <summary>
    /// Writes <paramref name="count"/> bytes from <paramref name="buffer"/>
    /// starting at <paramref name="offset"/>.
    /// </summary>
    /// <param name="offset">Zero-based byte offset to start writing at.</param>
    /// <param name="buffer">Source buffer.</param>
    /// <param name="count">Number of bytes to write.</param>
    void Write(long offset, byte[] buffer, int count);
}
