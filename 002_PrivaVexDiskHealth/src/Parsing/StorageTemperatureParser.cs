using System;
using System.Buffers.Binary;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Extracts a drive temperature from a storage temperature property buffer.
/// </summary>
public static class StorageTemperatureParser
{
    private const int FirstInfoOffset = 24;
    private const int InfoCountOffset = 12;
    private const int InfoEntrySize = 16;
    private const int TemperatureOffsetInInfo = 2;

    /// <summary>Parses the temperature in Celsius, or <c>null</c> if none is reported.</summary>
    public static double? ParseCelsius(ReadOnlySpan<byte> buffer)
    {
        // The first entry's value ends at byte 28 (24 + 2 + 2), so shorter buffers report nothing.
        if (buffer.Length < FirstInfoOffset + TemperatureOffsetInInfo + 2)
        {
            return null;
        }
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(InfoCountOffset, 2));
        // A zero count still probes the first entry; at most eight entries are scanned.
        int entries = count == 0 ? 1 : Math.Min((int)count, 8);
        for (int index = 0; index < entries; index++)
        {
            // Entry 1 reads bytes 42-43: 24 + 1 * 16 + 2.
            int valueOffset = FirstInfoOffset + index * InfoEntrySize + TemperatureOffsetInInfo;
            // A count larger than the buffer can hold stops at the last complete entry.
            if (valueOffset + 2 > buffer.Length)
            {
                break;
            }
            short celsius = BinaryPrimitives.ReadInt16LittleEndian(buffer.Slice(valueOffset, 2));
            // Plausibility guard: accept only non-zero readings between -40 and 150 degrees Celsius.
            if (celsius > -40 && celsius < 150 && celsius != 0)
            {
                // The first accepted reading is returned unchanged as the Celsius result.
                return celsius;
            }
        }
        return null;
    }
}
