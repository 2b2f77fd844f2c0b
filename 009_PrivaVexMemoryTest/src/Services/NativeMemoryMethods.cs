using System.Runtime.InteropServices;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// kernel32 virtual-memory and memory-status declarations used by the allocator, the test
/// buffers and the physical-memory probe.
/// </summary>
internal static class NativeMemoryMethods
{
    /// <summary>MEM_COMMIT allocation type.</summary>
    public const uint MemCommit = 0x00001000;

    /// <summary>MEM_RESERVE allocation type.</summary>
    public const uint MemReserve = 0x00002000;

    /// <summary>MEM_RELEASE free type; the size passed with it must be zero.</summary>
    public const uint MemRelease = 0x00008000;

    /// <summary>PAGE_READWRITE page protection.</summary>
    public const uint PageReadWrite = 0x04;

    /// <summary>Reserves and/or commits a region of the process's virtual address space.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint VirtualAlloc(nint lpAddress, nuint dwSize, uint flAllocationType, uint flProtect);

    /// <summary>Releases or decommits a region allocated by <see cref="VirtualAlloc"/>.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool VirtualFree(nint lpAddress, nuint dwSize, uint dwFreeType);

    /// <summary>Locks a region into physical memory.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool VirtualLock(nint lpAddress, nuint dwSize);

    /// <summary>Unlocks a region locked by <see cref="VirtualLock"/>.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool VirtualUnlock(nint lpAddress, nuint dwSize);

    /// <summary>Fills <paramref name="lpBuffer"/> with the current physical and virtual memory state.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
}
