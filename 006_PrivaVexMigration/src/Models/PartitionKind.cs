namespace PrivaVex.Migration.Models;

/// <summary>
/// High-level role of a partition.
/// </summary>
public enum PartitionKind
{
    /// <summary>Role could not be determined.</summary>
    Unknown,

    /// <summary>EFI System Partition used for UEFI boot files.</summary>
    Esp,

    /// <summary>Microsoft Reserved Partition.</summary>
    Msr,

    /// <summary>Windows Recovery Environment partition.</summary>
    Recovery,

    /// <summary>Regular Windows system or OS partition.</summary>
    Windows,

    /// <summary>Data partition that does not host a Windows installation.</summary>
    Data,

    /// <summary>Extended (container) partition on an MBR disk.</summary>
    Extended,
}
