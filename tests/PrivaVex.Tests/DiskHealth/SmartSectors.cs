using System.Buffers.Binary;

namespace PrivaVex.Tests.DiskHealth;

/// <summary>Made-up ATA sectors in the layout the drive returns them.</summary>
internal static class SmartSectors
{
    /// <summary>A SMART READ DATA sector: one 12-byte entry per (id, current, worst, raw).</summary>
    public static byte[] Data(params (byte Id, byte Current, byte Worst, long Raw)[] entries)
    {
        byte[] sector = new byte[512];
        for (int i = 0; i < entries.Length; i++)
        {
            int offset = 2 + i * 12;
            sector[offset] = entries[i].Id;
            sector[offset + 3] = entries[i].Current;
            sector[offset + 4] = entries[i].Worst;
            for (int b = 0; b < 6; b++)
            {
                sector[offset + 5 + b] = (byte)(entries[i].Raw >> (8 * b));
            }
        }

        return sector;
    }

    /// <summary>A SMART READ THRESHOLDS sector: one 12-byte entry per (id, threshold).</summary>
    public static byte[] Thresholds(params (byte Id, byte Threshold)[] entries)
    {
        byte[] sector = new byte[512];
        for (int i = 0; i < entries.Length; i++)
        {
            sector[2 + i * 12] = entries[i].Id;
            sector[2 + i * 12 + 1] = entries[i].Threshold;
        }

        return sector;
    }

    /// <summary>An IDENTIFY DEVICE sector with the given words set.</summary>
    public static byte[] Identify(params (int Word, ushort Value)[] words)
    {
        byte[] sector = new byte[512];
        foreach (var (word, value) in words)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(sector.AsSpan(word * 2, 2), value);
        }

        return sector;
    }
}
