/*
 * Describes one mismatched word found during verification and formats its fields as
 * culture-invariant hexadecimal text for display.
 */
using System.Globalization;

namespace PrivaVex.MemoryTest.Models;

public sealed record MemoryTestError(long Offset, ulong Address, int Pass, MemoryTestPattern Pattern, ulong Expected, ulong Actual)
{
    /// <summary>
    /// The set bits are the ones that differ: expected 0xFF and actual 0xFB give 0x04.
    /// </summary>
    public ulong DiffMask => Expected ^ Actual;

    /// <summary>
    /// Offset 4096 renders as 0x1000 (4,096).
    /// </summary>
    public string OffsetText => $"0x{Offset.ToString("X", CultureInfo.InvariantCulture)} ({Offset.ToString("N0", CultureInfo.InvariantCulture)})";

    public string AddressText => $"0x{Address.ToString("X16", CultureInfo.InvariantCulture)}";

    public string PatternText => Pattern.ToString();

    public string ExpectedText => $"0x{Expected.ToString("X16", CultureInfo.InvariantCulture)}";

    public string ActualText => $"0x{Actual.ToString("X16", CultureInfo.InvariantCulture)}";

    public string DiffText => $"0x{DiffMask.ToString("X16", CultureInfo.InvariantCulture)}";
}
