/*
 * Builds a 1 MiB GPT disk image in memory: a protective MBR, the primary header and entry array at
 * the front, and the backup array and header at the end. It checks MbrParser, GptParser and Crc32
 * against that image, both intact and with the primary header damaged. A separately built sector
 * covers a legacy MBR with and without its boot signature. The parsers are given only spans cut
 * from the byte array.
 */
using System.Buffers.Binary;
using System.Text;
using PrivaVex.BootRepair.Models;
using PrivaVex.BootRepair.Parsing;
using Xunit;

namespace PrivaVex.Tests.BootRepair;

/// <summary>MBR and GPT parsing over a made-up 1 MiB disk image.</summary>
public sealed class BootRecordParserTests
{
    /// <summary>
    /// 2048 sectors of 512 bytes make the 1 MiB image. 128 entries of 128 bytes fill 16 KiB, which
    /// is 32 sectors per entry array.
    /// </summary>
    private const int Sector = 512;
    private const long DiskSectors = 2048;
    private const int EntryCount = 128;
    private const int EntrySize = 128;
    private static readonly Guid BasicDataType = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    private static readonly Guid DiskGuid = new("5A1B2C3D-0000-4000-8000-00000000D15C");

    [Fact]
    public void Crc32_MatchesTheStandardCheckValue()
    {
        // 0xCBF43926 is the well-known CRC-32 check value for the ASCII digits 1 to 9.
        Assert.Equal(0xCBF43926u, Crc32.Compute("123456789"u8));
    }

    [Fact]
    public void GoodGptDisk_ParsesProtectiveMbrBothHeadersAndPartitions()
    {
        byte[] image = BuildGptImage();

        MbrInfo mbr = MbrParser.Parse(image.AsSpan(0, Sector));
        GptInfo gpt = ParseGpt(image);

        Assert.True(mbr.IsProtectiveGpt && mbr.HasBootSignature && !mbr.HasActivePartition);
        Assert.True(gpt.IsProtectiveMbr && gpt.PrimaryHeaderValid && gpt.BackupHeaderValid);
        Assert.True(gpt.PrimaryHeaderCrcValid && gpt.BackupHeaderCrcValid && gpt.PrimaryEntriesCrcValid && gpt.BackupEntriesCrcValid);
        Assert.Equal((1L, DiskSectors - 1, DiskGuid), (gpt.PrimaryHeaderLba, gpt.BackupHeaderLba, gpt.DiskGuid));
        Assert.True(gpt.HasEsp && gpt.HasMsr);
        Assert.Equal(EntryCount, gpt.Partitions.Count);
        GptPartitionEntry esp = gpt.Partitions.Single(p => p.IsEsp);
        // The ESP was written from LBA 34 to 233 inclusive, so its count is 233 - 34 + 1 = 200
        // sectors.
        Assert.Equal((0, 34L, 200L), (esp.Index, esp.FirstLba, esp.SectorCount));
        // All 128 slots are returned, but only the ESP, MSR and basic-data entries are non-empty.
        Assert.Equal(3, gpt.Partitions.Count(p => !p.IsEmpty));
    }

    [Theory]
    [InlineData(false)] // a header field changed behind the stored CRC
    [InlineData(true)]  // the "EFI PART" signature wiped
    public void DamagedPrimaryHeader_IsReportedAndTheLayoutStillRead(bool wipeSignature)
    {
        byte[] image = BuildGptImage();
        if (wipeSignature)
        {
            image.AsSpan(Sector, 8).Clear();
        }
        else
        {
            // The flip happens after the header CRC was stored, so the signature still reads as
            // valid while the stored and computed CRCs differ.
            image[Sector + 48] ^= 0x01; // LastUsableLba
        }

        GptInfo gpt = ParseGpt(image);

        Assert.Equal(!wipeSignature, gpt.PrimaryHeaderValid);
        Assert.False(gpt.PrimaryHeaderCrcValid);
        if (!wipeSignature)
        {
            Assert.NotEqual(gpt.StoredPrimaryHeaderCrc, gpt.ComputedPrimaryHeaderCrc);
        }

        // With the primary signature gone the backup header describes the disk.
        Assert.True(gpt.BackupHeaderValid && gpt.BackupHeaderCrcValid);
        Assert.True(gpt.HasEsp && gpt.HasMsr);
        Assert.Equal(3, gpt.Partitions.Count(p => !p.IsEmpty));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // 0x55AA signature missing
    public void LegacyMbr_ReadsEntriesWithOrWithoutTheBootSignature(bool signed)
    {
        byte[] sector = new byte[Sector];
        sector[0] = 0xEB; // boot code
        sector[1] = 0x63;
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(440), 0x1234ABCD);
        WriteMbrEntry(sector, 0, 0x80, 0x07, 2048, 1_024_000);
        WriteMbrEntry(sector, 1, 0x00, 0x27, 1_026_048, 1_000_000);
        if (signed)
        {
            sector[510] = 0x55;
            sector[511] = 0xAA;
        }

        MbrInfo mbr = MbrParser.Parse(sector);

        Assert.Equal(signed, mbr.HasBootSignature);
        Assert.Equal(signed ? (ushort)0xAA55 : (ushort)0, mbr.Signature);
        Assert.True(mbr.IsPresent && mbr.HasBootCode && mbr.HasActivePartition && !mbr.IsProtectiveGpt);
        // Only bytes 0 and 1 of the boot code are non-zero. The disk signature written at offset
        // 440 does not add to that count.
        Assert.Equal((2, 2, 0x1234ABCDu), (mbr.BootCodeNonZeroBytes, mbr.NonEmptyPartitionCount, mbr.DiskSignature));
        Assert.Equal(1_024_000L * 512, mbr.Partitions[0].SizeBytes);
        Assert.False(MbrParser.Parse(sector.AsSpan(0, 511)).IsPresent);
    }

    /// <summary>Reads the GPT structures the way detection does: header sectors, then each header's entry array.</summary>
    private static GptInfo ParseGpt(byte[] image)
    {
        ReadOnlySpan<byte> primary = image.AsSpan(Sector, Sector);
        ReadOnlySpan<byte> backup = image.AsSpan(image.Length - Sector, Sector);
        return GptParser.Parse(image.AsSpan(0, Sector), primary, Entries(image, primary), backup, Entries(image, backup));
    }

    /// <summary>
    /// When TryReadEntryLayout rejects a header, an empty span is passed for its entries. Otherwise
    /// the array is cut from the image at entry LBA times 512, and it is count times size bytes
    /// long.
    /// </summary>
    private static ReadOnlySpan<byte> Entries(byte[] image, ReadOnlySpan<byte> header) =>
        GptParser.TryReadEntryLayout(header, out long lba, out int count, out int size)
            ? image.AsSpan((int)(lba * Sector), count * size)
            : ReadOnlySpan<byte>.Empty;

    private static byte[] BuildGptImage()
    {
        byte[] image = new byte[DiskSectors * Sector];
        // A single protective entry of type 0xEE covers LBA 1 through the last sector, which is
        // 2047 sectors.
        WriteMbrEntry(image, 0, 0x00, 0xEE, 1, (uint)(DiskSectors - 1));
        image[510] = 0x55;
        image[511] = 0xAA;

        byte[] entries = new byte[EntryCount * EntrySize];
        WriteGptEntry(entries, 0, GptParser.EspTypeGuid, 34, 233);
        WriteGptEntry(entries, 1, GptParser.MsrTypeGuid, 234, 265);
        WriteGptEntry(entries, 2, BasicDataType, 266, DiskSectors - 34);
        uint entriesCrc = Crc32.Compute(entries);

        // The backup array sits just before the backup header: 2048 - 1 - 32 = 2015. It spans LBAs
        // 2015 to 2046, and the header takes 2047.
        long backupEntriesLba = DiskSectors - 1 - (entries.Length / Sector);
        entries.CopyTo(image, 2 * Sector);
        entries.CopyTo(image, backupEntriesLba * Sector);
        // Both headers carry one entries CRC because the two arrays are identical copies. The
        // primary header points at LBA 2, right after itself.
        WriteHeader(image.AsSpan(Sector, Sector), 1, DiskSectors - 1, 2, entriesCrc);
        WriteHeader(image.AsSpan((int)((DiskSectors - 1) * Sector), Sector), DiskSectors - 1, 1, backupEntriesLba, entriesCrc);
        return image;
    }

    private static void WriteHeader(Span<byte> header, long myLba, long alternateLba, long entriesLba, uint entriesCrc)
    {
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], 0x00010000);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], 92);
        BinaryPrimitives.WriteInt64LittleEndian(header[24..], myLba);
        BinaryPrimitives.WriteInt64LittleEndian(header[32..], alternateLba);
        BinaryPrimitives.WriteInt64LittleEndian(header[40..], 34);
        BinaryPrimitives.WriteInt64LittleEndian(header[48..], DiskSectors - 34);
        DiskGuid.TryWriteBytes(header[56..]);
        BinaryPrimitives.WriteInt64LittleEndian(header[72..], entriesLba);
        BinaryPrimitives.WriteUInt32LittleEndian(header[80..], EntryCount);
        BinaryPrimitives.WriteUInt32LittleEndian(header[84..], EntrySize);
        BinaryPrimitives.WriteUInt32LittleEndian(header[88..], entriesCrc);
        // The header CRC is computed last, over the first 92 bytes, while its own field at offset
        // 16 is still zero, as GPT requires. Any field written after this line would fall outside
        // the stored CRC.
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], Crc32.Compute(header[..92]));
    }

    private static void WriteGptEntry(byte[] entries, int index, Guid type, long firstLba, long lastLba)
    {
        Span<byte> entry = entries.AsSpan(index * EntrySize, EntrySize);
        type.TryWriteBytes(entry);
        // Each entry gets a new unique partition GUID, so the entries CRC changes from run to run;
        // it is recomputed each time the image is built.
        Guid.NewGuid().TryWriteBytes(entry[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(entry[32..], firstLba);
        BinaryPrimitives.WriteInt64LittleEndian(entry[40..], lastLba);
    }

    private static void WriteMbrEntry(byte[] sector, int index, byte bootIndicator, byte type, uint startLba, uint sectorCount)
    {
        // The partition table starts at byte 446 in 16-byte entries: boot flag at +0, type at +4,
        // start LBA at +8 and sector count at +12, all little-endian.
        int offset = 446 + index * 16;
        sector[offset] = bootIndicator;
        sector[offset + 4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(offset + 8), startLba);
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(offset + 12), sectorCount);
    }
}
