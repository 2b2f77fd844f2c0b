using System.Linq;
using PrivaVex.BootRepair.Parsing;

namespace PrivaVex.BootRepair.Models;

/// <summary>
/// Everything known about one physical disk: what <c>diskpart</c> reports for
/// size and partition style, and what the boot records on raw sectors say.
/// </summary>
public sealed class DiskInfo
{
    /// <summary>Disk number as used in \\.\PhysicalDriveN.</summary>
    public int DiskNumber { get; init; }

    public string DevicePath { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    /// <summary>
    /// 512 unless the disk reports otherwise.
    /// </summary>
    public uint BytesPerSector { get; init; } = MbrParser.SectorSize;

    /// <summary>"GPT", "MBR", or "Unknown" as reported by diskpart.</summary>
    public string PartitionStyle { get; init; } = "Unknown";

    /// <summary>
    /// Null when the disk's sectors were not read.
    /// </summary>
    public MbrInfo? Mbr { get; init; }

    public GptInfo? Gpt { get; init; }

    public bool IsSystemDisk { get; init; }

    /// <summary>Set when raw reads failed, so reports can distinguish "not inspected" from "blank disk".</summary>
    public string? ReadError { get; init; }

    public bool RawAccessDenied { get; init; }
}

/// <summary>A parsed legacy Master Boot Record (sector 0).</summary>
public sealed class MbrInfo
{
    /// <summary>
    /// False only when the sector was shorter than 512 bytes; a zero-filled sector still counts as
    /// present.
    /// </summary>
    public bool IsPresent { get; init; }

    /// <summary>Raw 2-byte signature word at offset 510.</summary>
    public ushort Signature { get; init; }

    /// <summary>
    /// True only when the word at 510 equals 0xAA55.
    /// </summary>
    public bool HasBootSignature { get; init; }

    public uint DiskSignature { get; init; }

    public bool HasBootCode { get; init; }

    /// <summary>
    /// Counted over bytes 0-439; zero means the code area is all zeros.
    /// </summary>
    public int BootCodeNonZeroBytes { get; init; }

    public IReadOnlyList<MbrPartitionEntry> Partitions { get; init; } = Array.Empty<MbrPartitionEntry>();

    public bool HasActivePartition { get; init; }

    public bool IsProtectiveGpt { get; init; }

    /// <summary>
    /// Counts entries whose type, start and sector count are not all zero.
    /// </summary>
    public int NonEmptyPartitionCount { get; init; }
}

/// <summary>A primary MBR partition table entry.</summary>
public sealed class MbrPartitionEntry
{
    public int Index { get; init; }

    public byte BootIndicator { get; init; }

    public byte PartitionType { get; init; }

    public uint StartLba { get; init; }

    public uint SectorCount { get; init; }

    /// <summary>
    /// A slot is empty only when all three fields are zero; type 0 with a non-zero start still
    /// counts.
    /// </summary>
    public bool IsEmpty => PartitionType == 0 && StartLba == 0 && SectorCount == 0;

    /// <summary>
    /// Only exactly 0x80 counts; other non-zero flags are not treated as active.
    /// </summary>
    public bool IsActive => BootIndicator == MbrParser.ActiveBootIndicator;

    /// <summary>
    /// Computed in long, so the largest 32-bit count cannot overflow; 2097152 sectors give 1 GiB.
    /// </summary>
    public long SizeBytes => SectorCount * 512L;
}

/// <summary>A parsed GPT (sector 1 header plus partition entry array).</summary>
public sealed class GptInfo
{
    public bool IsProtectiveMbr { get; init; }

    /// <summary>
    /// Valid means the signature matched; CRC results are reported separately.
    /// </summary>
    public bool PrimaryHeaderValid { get; init; }

    public bool BackupHeaderValid { get; init; }

    public bool PrimaryHeaderCrcValid { get; init; }

    public bool BackupHeaderCrcValid { get; init; }

    public bool PrimaryEntriesCrcValid { get; init; }

    public bool BackupEntriesCrcValid { get; init; }

    public uint StoredPrimaryHeaderCrc { get; init; }

    public uint ComputedPrimaryHeaderCrc { get; init; }

    public uint StoredBackupHeaderCrc { get; init; }

    public uint ComputedBackupHeaderCrc { get; init; }

    public uint StoredPrimaryEntriesCrc { get; init; }

    public uint ComputedPrimaryEntriesCrc { get; init; }

    public uint StoredBackupEntriesCrc { get; init; }

    public uint ComputedBackupEntriesCrc { get; init; }

    public Guid DiskGuid { get; init; }

    public long PrimaryHeaderLba { get; init; }

    public long BackupHeaderLba { get; init; }

    public long FirstUsableLba { get; init; }

    public long LastUsableLba { get; init; }

    /// <summary>
    /// 0 when neither header was valid.
    /// </summary>
    public int EntryCount { get; init; }

    public int EntrySize { get; init; }

    public IReadOnlyList<GptPartitionEntry> Partitions { get; init; } = Array.Empty<GptPartitionEntry>();

    public bool HasEsp { get; init; }

    public bool HasMsr { get; init; }
}

/// <summary>A GPT partition entry with its type GUID decoded.</summary>
public sealed class GptPartitionEntry
{
    public int Index { get; init; }

    /// <summary>Partition type GUID; <see cref="Guid.Empty"/> for unused slots.</summary>
    public Guid TypeGuid { get; init; }

    public Guid PartitionGuid { get; init; }

    public long FirstLba { get; init; }

    public long LastLba { get; init; }

    public bool IsEmpty { get; init; }

    public bool IsEsp { get; init; }

    public bool IsMsr { get; init; }

    /// <summary>
    /// LBAs are inclusive: 2048 to 206847 is 204800 sectors.
    /// </summary>
    public long SectorCount => IsEmpty ? 0 : LastLba - FirstLba + 1;
}
