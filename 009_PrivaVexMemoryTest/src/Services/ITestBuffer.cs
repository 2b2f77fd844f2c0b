namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Fixed-length, addressable buffer under test.
/// </summary>
public interface ITestBuffer
{
    /// <summary>Total byte length of the buffer.</summary>
    long Length { get; }

    /// <summary>Base offset of the buffer.</summary>
    long BaseOffset { get; }

    /// <summary>Returns the absolute virtual address for an offset.</summary>
    ulong AddressOf(long offset);

    /// <summary>Reads the value at <paramref name="offset"/>.</summary>
    ulong Read(long offset);

    /// <summary>Writes a value at <paramref name="offset"/>.</summary>
    void Write(long offset, ulong value);
}
