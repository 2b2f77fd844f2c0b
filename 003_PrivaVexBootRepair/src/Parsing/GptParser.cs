using System.Buffers.Binary;
using System.Linq;

using PrivaVex.BootRepair.Models;

namespace PrivaVex.BootRepair.Parsing;

/// <summary>
/// Parses GPT disk structures from raw sector data. All multi-byte values are
/// little-endian, and GUIDs use the mixed-endian EFI GUID layout, which is
/// exactly the byte order <see cref="Guid"/> reads and writes.
/// </summary>
public static class GptParser
{
    /// <summary>Logical sector size assumed throughout the toolkit.</summary>
    public const int SectorSize = 512;

    /// <summary>On-disk size of the fixed GPT header fields read here.</summary>
    public const int HeaderSize = 92;

    /// <summary>
    /// Used when the header's entry size is zero, or exceeds int.MaxValue and turns negative after
    /// the cast.
    /// </summary>
    public const int DefaultEntrySize = 128;

    /// <summary>
    /// Entries shorter than this are not decoded; decoding reads only the first 48 bytes of each
    /// entry.
    /// </summary>
    public const int MinimumEntrySize = 56;

    // Offsets within the GPT header, relative to the start of the header sector.
    private const int HeaderCrcOffset = 16;
    /// <summary>
    /// The header declares its own length here; ComputeHeaderCrc checks that many bytes when it
    /// lies in range.
    /// </summary>
    private const int DeclaredHeaderSizeOffset = 12;
    private const int MyLbaOffset = 24;
    private const int FirstUsableLbaOffset = 40;
    private const int LastUsableLbaOffset = 48;
    private const int DiskGuidOffset = 56;
    private const int PartitionEntryLbaOffset = 72;
    private const int EntryCountOffset = 80;
    private const int EntrySizeOffset = 84;
    private const int EntriesCrcOffset = 88;

    /// <summary>Identifies GPT partition type GUIDs recognized by the detector.</summary>
    public static readonly Guid EspTypeGuid = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");

    public static readonly Guid MsrTypeGuid = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");

    /// <summary>
    /// Eight ASCII bytes at offset 0 of the header sector; no field is read unless they match.
    /// </summary>
    private static readonly byte[] HeaderSignature = "EFI PART"u8.ToArray();

    /// <param name="protectiveMbr">Sector 0 of the disk.</param>
    /// <param name="primaryHeader">Sector 1 (PrimaryHeaderLba).</param>
    /// <param name="primaryEntries">Partition entry array at the primary header's EntriesLba.</param>
    /// <param name="backupHeader">
    /// The backup header sector, conventionally the last logical sector of the
    /// disk; may be empty when it could not be read.
    /// </param>
    /// <param name="backupEntries">The backup header's partition entry array; may be empty.</param>
    public static GptInfo Parse(
        ReadOnlySpan<byte> protectiveMbr,
        ReadOnlySpan<byte> primaryHeader,
        ReadOnlySpan<byte> primaryEntries,
        ReadOnlySpan<byte> backupHeader,
        ReadOnlySpan<byte> backupEntries)
    {
        // The MBR is parsed only for its protective-GPT flag.
        var mbr = MbrParser.Parse(protectiveMbr);

        // An empty or short span gives a HeaderParse with HeaderValid false and every field zero.
        var primary = ParseHeader(primaryHeader);
        var backup = ParseHeader(backupHeader);

        bool primaryEntryCrc = ValidateEntriesCrc(primary, primaryEntries, out uint computedPrimaryEntryCrc);
        bool backupEntryCrc = ValidateEntriesCrc(backup, backupEntries, out uint computedBackupEntryCrc);

        // Prefer the primary table for the logical description, but fall back
        // to the backup when the primary header is damaged.
        var authoritative = primary.HeaderValid ? primary : backup;
        // The entries must come from the same header as the count and size. HeaderValid means only
        // that the signature matched, so a primary whose CRC fails is still preferred over the
        // backup.
        var authoritativeEntries = primary.HeaderValid ? primaryEntries : backupEntries;
        // When neither header is valid the backup's EntryCount is 0, so no partitions are decoded.
        var partitions = DecodeEntries(
            authoritativeEntries,
            authoritative.EntryCount,
            authoritative.EntrySize,
            out bool hasEsp,
            out bool hasMsr);

        return new GptInfo
        {
            IsProtectiveMbr = mbr.IsProtectiveGpt,
            PrimaryHeaderValid = primary.HeaderValid,
            BackupHeaderValid = backup.HeaderValid,
            PrimaryHeaderCrcValid = primary.HeaderCrcValid,
            BackupHeaderCrcValid = backup.HeaderCrcValid,
            PrimaryEntriesCrcValid = primaryEntryCrc,
            BackupEntriesCrcValid = backupEntryCrc,
            StoredPrimaryHeaderCrc = primary.StoredHeaderCrc,
            ComputedPrimaryHeaderCrc = primary.ComputedHeaderCrc,
            StoredBackupHeaderCrc = backup.StoredHeaderCrc,
            ComputedBackupHeaderCrc = backup.ComputedHeaderCrc,
            StoredPrimaryEntriesCrc = primary.StoredEntriesCrc,
            ComputedPrimaryEntriesCrc = computedPrimaryEntryCrc,
            StoredBackupEntriesCrc = backup.StoredEntriesCrc,
            ComputedBackupEntriesCrc = computedBackupEntryCrc,
            DiskGuid = authoritative.DiskGuid,
            PrimaryHeaderLba = primary.MyLba,
            BackupHeaderLba = backup.MyLba,
            FirstUsableLba = authoritative.FirstUsableLba,
            LastUsableLba = authoritative.LastUsableLba,
            EntryCount = authoritative.EntryCount,
            EntrySize = authoritative.EntrySize,
            Partitions = partitions,
            HasEsp = hasEsp,
            HasMsr = hasMsr,
        };
    }

    /// <summary>
    /// Reads where the partition entry array lives, without validating
    /// CRCs. Used to locate the entries even for a header whose CRC fails.
    /// </summary>
    public static bool TryReadEntryLayout(ReadOnlySpan<byte> header, out long entryLba, out int entryCount, out int entrySize)
    {
        entryLba = 0;
        entryCount = 0;
        entrySize = DefaultEntrySize;

        if (header.Length < HeaderSize || !header.Slice(0, 8).SequenceEqual(HeaderSignature))
        {
            return false;
        }

        entryLba = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(PartitionEntryLbaOffset, 8));
        // A count above int.MaxValue turns negative after the cast and is returned as is; only the
        // entry size is reset.
        entryCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(EntryCountOffset, 4));
        entrySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(EntrySizeOffset, 4));
        if (entrySize <= 0)
        {
            entrySize = DefaultEntrySize;
        }
        return true;
    }

    private sealed class HeaderParse
    {
        public bool HeaderValid { get; init; }

        public bool HeaderCrcValid { get; init; }

        public uint StoredHeaderCrc { get; init; }

        public uint ComputedHeaderCrc { get; init; }

        public uint StoredEntriesCrc { get; init; }

        public Guid DiskGuid { get; init; }

        public long MyLba { get; init; }

        public long FirstUsableLba { get; init; }

        public long LastUsableLba { get; init; }

        public int EntryCount { get; init; }

        public int EntrySize { get; init; }
    }

    private static HeaderParse ParseHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length < HeaderSize || !header.Slice(0, 8).SequenceEqual(HeaderSignature))
        {
            return new HeaderParse();
        }

        uint storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(HeaderCrcOffset, 4));
        // The CRC is computed even when the stored value does not match, so both can be reported.
        uint computedCrc = ComputeHeaderCrc(header);
        int entryCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(EntryCountOffset, 4));
        int entrySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(EntrySizeOffset, 4));
        if (entrySize <= 0)
        {
            entrySize = DefaultEntrySize;
        }

        // HeaderValid is set from the signature check alone; a CRC mismatch shows only in
        // HeaderCrcValid.
        return new HeaderParse
        {
            HeaderValid = true,
            HeaderCrcValid = storedCrc == computedCrc,
            StoredHeaderCrc = storedCrc,
            ComputedHeaderCrc = computedCrc,
            StoredEntriesCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(EntriesCrcOffset, 4)),
            DiskGuid = new Guid(header.Slice(DiskGuidOffset, 16)),
            MyLba = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(MyLbaOffset, 8)),
            FirstUsableLba = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(FirstUsableLbaOffset, 8)),
            LastUsableLba = BinaryPrimitives.ReadInt64LittleEndian(header.Slice(LastUsableLbaOffset, 8)),
            EntryCount = entryCount,
            EntrySize = entrySize,
        };
    }

    private static bool ValidateEntriesCrc(HeaderParse header, ReadOnlySpan<byte> entries, out uint computed)
    {
        computed = 0;
        if (!header.HeaderValid || header.EntryCount <= 0 || header.EntrySize <= 0)
        {
            return false;
        }

        // Multiplied in long so huge declared counts cannot overflow; 128 entries of 128 bytes
        // give 16384 bytes, 32 sectors.
        long total = (long)header.EntryCount * header.EntrySize;
        if (total <= 0 || entries.Length < total)
        {
            return false;
        }

        // The int cast holds because total is no larger than entries.Length.
        computed = Crc32.Compute(entries.Slice(0, (int)total));
        return computed == header.StoredEntriesCrc;
    }

    /// <summary>
    /// Computes the header CRC the way UEFI firmware and Windows do: same
    /// length, but with the CRC field itself treated as zero.
    /// </summary>
    private static uint ComputeHeaderCrc(ReadOnlySpan<byte> header)
    {
        int declaredSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(DeclaredHeaderSizeOffset, 4));
        // A declared size is trusted only between 92 and 512 and within the span; otherwise 92
        // bytes are checked.
        int checkedLength = declaredSize >= HeaderSize && declaredSize <= SectorSize && declaredSize <= header.Length
            ? declaredSize
            : Math.Min(HeaderSize, header.Length);

        // The CRC field must count as zero, so a copy is zeroed instead of the input span.
        var copy = new byte[checkedLength];
        header.Slice(0, checkedLength).CopyTo(copy);
        copy.AsSpan(HeaderCrcOffset, 4).Clear();
        return Crc32.Compute(copy);
    }

    private static IReadOnlyList<GptPartitionEntry> DecodeEntries(
        ReadOnlySpan<byte> entries,
        int entryCount,
        int entrySize,
        out bool hasEsp,
        out bool hasMsr)
    {
        hasEsp = false;
        hasMsr = false;
        var result = new List<GptPartitionEntry>();

        // Count and size come straight from the disk, so nonsense values decode nothing rather
        // than throw.
        if (entryCount <= 0 || entrySize < MinimumEntrySize || entries.Length < entrySize)
        {
            return result;
        }

        // Decodes only what the buffer holds: 128 declared entries of 128 bytes over an 8192-byte
        // buffer decode 64.
        int available = Math.Min(entryCount, entries.Length / entrySize);
        for (int index = 0; index < available; index++)
        {
            var entry = entries.Slice(index * entrySize, entrySize);
            var typeGuid = new Guid(entry.Slice(0, 16));
            // Unused slots stay in the list with IsEmpty set, so Index keeps matching the slot
            // position on disk.
            bool empty = typeGuid == Guid.Empty;
            bool esp = typeGuid == EspTypeGuid;
            bool msr = typeGuid == MsrTypeGuid;

            result.Add(new GptPartitionEntry
            {
                Index = index,
                TypeGuid = typeGuid,
                PartitionGuid = new Guid(entry.Slice(16, 16)),
                FirstLba = BinaryPrimitives.ReadInt64LittleEndian(entry.Slice(32, 8)),
                LastLba = BinaryPrimitives.ReadInt64LittleEndian(entry.Slice(40, 8)),
                IsEmpty = empty,
                IsEsp = esp,
                IsMsr = msr,
            });

            hasEsp |= esp;
            hasMsr |= msr;
        }

        return result;
    }
}
