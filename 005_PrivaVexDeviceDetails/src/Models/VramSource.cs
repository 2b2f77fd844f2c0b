namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// Where a GPU's VRAM total came from.
/// </summary>
public enum VramSource
{
    /// <summary>No source reported a size.</summary>
    Unavailable,

    /// <summary>DXGI (dedicated video memory or the local budget).</summary>
    Dxgi,

    /// <summary>The display-class registry value qwMemorySize.</summary>
    Registry,

    /// <summary>WMI Win32_VideoController.AdapterRAM (32-bit, capped near 4 GB).</summary>
    AdapterRam,
}
