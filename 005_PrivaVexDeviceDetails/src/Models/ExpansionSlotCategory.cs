namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// The kind of expansion slot an SMBIOS Type 9 designation describes.
/// </summary>
public enum ExpansionSlotCategory
{
    /// <summary>A designation that matches no known form factor.</summary>
    Other,

    /// <summary>M.2 / NGFF socket.</summary>
    M2,

    /// <summary>SATA port.</summary>
    Sata,

    /// <summary>2.5" / 3.5" drive bay.</summary>
    DriveBay,

    /// <summary>DIMM / SODIMM memory socket.</summary>
    MemorySlot,

    /// <summary>PCIe x16 slot (GPU-capable).</summary>
    PcieX16,
}
