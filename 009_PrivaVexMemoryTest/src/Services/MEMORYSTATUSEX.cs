/*
 * Mirrors the Win32 MEMORYSTATUSEX layout, so field order and widths must stay unchanged for
 * native marshalling.
 */
namespace PrivaVex.MemoryTest.Services;

internal struct MEMORYSTATUSEX
{
    public uint dwLength;
    public uint dwMemoryLoad;
    /// <summary>
    /// Installed and currently available physical RAM, both in bytes.
    /// </summary>
    public ulong ullTotalPhys, ullAvailPhys;
    public ulong ullTotalPageFile, ullAvailPageFile;
    public ulong ullTotalVirtual, ullAvailVirtual;
    public ulong ullAvailExtendedVirtual;
}
