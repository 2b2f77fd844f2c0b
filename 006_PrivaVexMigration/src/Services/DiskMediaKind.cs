namespace PrivaVex.Migration.Services;

/// <summary>Media type of a physical disk.</summary>
public enum DiskMediaKind
{
    /// <summary>Media type could not be determined.</summary>
    Unknown,

    /// <summary>Rotational hard disk drive.</summary>
    Hdd,

    /// <summary>Solid-state drive.</summary>
    Ssd,
}
