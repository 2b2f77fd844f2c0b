namespace PrivaVex.Migration.Models;

/// <summary>Partition table style of a disk.</summary>
public enum PartitionStyle
{
    /// <summary>Master Boot Record partitioning.</summary>
    Mbr,

    /// <summary>GUID Partition Table partitioning.</summary>
    Gpt,

    /// <summary>No partition table (RAW disk).</summary>
    Raw,
}
