namespace PrivaVex.BootRepair.Parsing;

/// <summary>
/// CRC-32 over the reflected IEEE polynomial, as used by GPT headers and the
/// partition entry array, computed with the standard byte-table algorithm.
/// </summary>
public static class Crc32
{
    private const uint Polynomial = 0xEDB88320u;

    private static readonly uint[] LookupTable = BuildLookupTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Register starts at all ones and is inverted at the end, so the check value for ASCII
        // "123456789" is 0xCBF43926.
        uint crc = 0xFFFFFFFF;
        foreach (var value in data)
        {
            crc = (crc >> 8) ^ LookupTable[((int)crc ^ value) & 0xFF];
        }
        return ~crc;
    }

    /// <summary>
    /// Computes the CRC of <paramref name="count"/> bytes starting at
    /// <paramref name="offset"/>. Returns 0 when the range does not fit.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data, int offset, int count)
    {
        // 0 on an out-of-range request cannot be told apart from a real CRC of 0.
        if (offset < 0 || count < 0 || offset + count > data.Length)
        {
            return 0;
        }
        return Compute(data.Slice(offset, count));
    }

    private static uint[] BuildLookupTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                // Reflected form: bits are consumed least significant first, so the shift is to
                // the right.
                value = (value & 1) == 1 ? (value >> 1) ^ Polynomial : value >> 1;
            }
            table[index] = value;
        }
        return table;
    }
}
