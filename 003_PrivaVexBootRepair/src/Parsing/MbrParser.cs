using System.Buffers.Binary;

using PrivaVex.BootRepair.Models;

namespace PrivaVex.BootRepair.Parsing;

/// <summary>
/// Parses the legacy Master Boot Record from raw sector data. Pure functions
/// over byte spans keep this unit-testable without touching real disks.
/// </summary>
public static class MbrParser
{
    /// <summary>Bytes per sector assumed throughout the toolkit.</summary>
    public const int SectorSize = 512;

    /// <summary>
    /// Bytes 0-439 hold boot code; the 4-byte disk signature follows at 440.
    /// </summary>
    public const int BootCodeLength = 440;

    public const int DiskSignatureOffset = 440;

    /// <summary>
    /// Four 16-byte entries run from 446 to 509, directly before the signature word.
    /// </summary>
    public const int PartitionTableOffset = 446;

    public const int PartitionEntrySize = 16;

    public const int PartitionEntryCount = 4;

    /// <summary>
    /// The bytes 55 AA stored here read little-endian as 0xAA55.
    /// </summary>
    public const int SignatureOffset = 510;

    /// <summary>The 55 AA value the firmware checks before executing sector 0.</summary>
    public const ushort BootSignature = 0xAA55;

    public const byte ActiveBootIndicator = 0x80;

    /// <summary>MBR partition type reserved for the protective GPT entry.</summary>
    public const byte ProtectiveGptType = 0xEE;

    /// <summary>Parses sector 0 of a disk. A zero-filled sector yields a valid but empty result.</summary>
    public static MbrInfo Parse(ReadOnlySpan<byte> sector)
    {
        // A sector shorter than 512 bytes gives IsPresent false with every other field left at its
        // default.
        if (sector.Length < SectorSize)
        {
            return new MbrInfo { IsPresent = false };
        }

        ushort signature = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(SignatureOffset, 2));
        uint diskSignature = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(DiskSignatureOffset, 4));

        // Any non-zero byte in the code area counts as boot code, so one stray byte sets
        // HasBootCode.
        int nonZeroBootCode = 0;
        for (int i = 0; i < BootCodeLength; i++)
        {
            if (sector[i] != 0)
            {
                nonZeroBootCode++;
            }
        }

        var entries = new List<MbrPartitionEntry>(PartitionEntryCount);
        bool hasActive = false;
        bool protectiveGpt = false;
        int nonEmpty = 0;

        for (int index = 0; index < PartitionEntryCount; index++)
        {
            // Entry 2 starts at 446 + 2 × 16 = 478.
            int offset = PartitionTableOffset + index * PartitionEntrySize;
            // Fields sit at entry offsets 0 (boot flag), 4 (type), 8 (start LBA) and 12 (sector
            // count).
            var entry = new MbrPartitionEntry
            {
                Index = index,
                BootIndicator = sector[offset],
                PartitionType = sector[offset + 4],
                StartLba = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(offset + 8, 4)),
                SectorCount = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(offset + 12, 4)),
            };
            entries.Add(entry);

            if (entry.IsActive)
            {
                hasActive = true;
            }
            if (!entry.IsEmpty)
            {
                nonEmpty++;
            }
            // One 0xEE entry is enough, whatever the other entries hold.
            if (entry.PartitionType == ProtectiveGptType)
            {
                protectiveGpt = true;
            }
        }

        return new MbrInfo
        {
            IsPresent = true,
            Signature = signature,
            HasBootSignature = signature == BootSignature,
            DiskSignature = diskSignature,
            HasBootCode = nonZeroBootCode > 0,
            BootCodeNonZeroBytes = nonZeroBootCode,
            Partitions = entries,
            HasActivePartition = hasActive,
            IsProtectiveGpt = protectiveGpt,
            NonEmptyPartitionCount = nonEmpty,
        };
    }
}
