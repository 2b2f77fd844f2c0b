using System.Runtime.InteropServices;
using PrivaVex.DeviceDetails.Parsing;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>
/// The DXGI 1.4 declarations <see cref="DxgiVideoMemoryReader"/> uses (dxgi.h, dxgi1_4.h). COM
/// interfaces list every vtable slot of their base interfaces in order, since a ComImport
/// interface does not inherit its base's slots.
/// </summary>
internal static class DxgiInterop
{
    /// <summary>Creates a DXGI 1.1 factory for the interface <paramref name="riid"/>.</summary>
    [DllImport("dxgi.dll", ExactSpelling = true)]
    public static extern int CreateDXGIFactory1(ref Guid riid, out nint ppFactory);

    /// <summary>DXGI_MEMORY_SEGMENT_GROUP: the segment group a video-memory query reads.</summary>
    public enum DXGI_MEMORY_SEGMENT_GROUP : uint
    {
        /// <summary>Dedicated (local) video memory.</summary>
        Local = 0,

        /// <summary>Shared system memory (non-local).</summary>
        NonLocal = 1,
    }

    /// <summary>DXGI_ADAPTER_DESC1.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DXGI_ADAPTER_DESC1
    {
        /// <summary>WCHAR Description[128].</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        /// <summary>PCI vendor ID.</summary>
        public uint VendorId;

        /// <summary>PCI device ID.</summary>
        public uint DeviceId;

        /// <summary>PCI subsystem ID.</summary>
        public uint SubSysId;

        /// <summary>PCI revision.</summary>
        public uint Revision;

        /// <summary>Dedicated video memory in bytes (SIZE_T).</summary>
        public nuint DedicatedVideoMemory;

        /// <summary>Dedicated system memory in bytes (SIZE_T).</summary>
        public nuint DedicatedSystemMemory;

        /// <summary>Shared system memory in bytes (SIZE_T).</summary>
        public nuint SharedSystemMemory;

        /// <summary>LUID.LowPart.</summary>
        public uint AdapterLuidLowPart;

        /// <summary>LUID.HighPart.</summary>
        public int AdapterLuidHighPart;

        /// <summary>DXGI_ADAPTER_FLAG bits.</summary>
        public uint Flags;

        /// <summary>The adapter LUID as one value, <c>(high &lt;&lt; 32) | low</c>.</summary>
        public readonly long AdapterLuid =>
            GpuInstanceNameParser.ComposeLuid(unchecked((uint)AdapterLuidHighPart), AdapterLuidLowPart);
    }

    /// <summary>DXGI_QUERY_VIDEO_MEMORY_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DXGI_QUERY_VIDEO_MEMORY_INFO
    {
        /// <summary>The OS-granted budget in bytes.</summary>
        public ulong Budget;

        /// <summary>Bytes currently in use.</summary>
        public ulong CurrentUsage;

        /// <summary>Bytes the process may reserve.</summary>
        public ulong AvailableForReservation;

        /// <summary>Bytes the process has reserved.</summary>
        public ulong CurrentReservation;
    }

    /// <summary>IDXGIFactory1 (IDXGIObject → IDXGIFactory → IDXGIFactory1).</summary>
    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIFactory1
    {
        // IDXGIObject
        [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint dataSize, nint data);
        [PreserveSig] int GetParent(ref Guid riid, out nint parent);

        // IDXGIFactory
        [PreserveSig] int EnumAdapters(uint adapter, out nint ppAdapter);
        [PreserveSig] int MakeWindowAssociation(nint windowHandle, uint flags);
        [PreserveSig] int GetWindowAssociation(out nint windowHandle);
        [PreserveSig] int CreateSwapChain(nint device, nint desc, out nint swapChain);
        [PreserveSig] int CreateSoftwareAdapter(nint module, out nint adapter);

        // IDXGIFactory1
        /// <summary>
        /// Returns the adapter at <paramref name="adapter"/>; the runtime queries the returned
        /// IDXGIAdapter1 up to <see cref="IDXGIAdapter3"/>.
        /// </summary>
        [PreserveSig] int EnumAdapters1(uint adapter, out IDXGIAdapter3? ppAdapter);
        [PreserveSig] bool IsCurrent();
    }

    /// <summary>IDXGIAdapter3 (IDXGIObject → IDXGIAdapter → IDXGIAdapter1 → IDXGIAdapter2 → IDXGIAdapter3).</summary>
    [ComImport]
    [Guid("645967a4-1392-4310-a798-8053ce3e93fd")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIAdapter3
    {
        // IDXGIObject
        [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint dataSize, nint data);
        [PreserveSig] int GetParent(ref Guid riid, out nint parent);

        // IDXGIAdapter
        [PreserveSig] int EnumOutputs(uint output, out nint ppOutput);
        [PreserveSig] int GetDesc(nint desc);
        [PreserveSig] int CheckInterfaceSupport(ref Guid interfaceName, out long umdVersion);

        // IDXGIAdapter1
        /// <summary>Reads the adapter description; a failing HRESULT throws.</summary>
        void GetDesc1(out DXGI_ADAPTER_DESC1 desc);

        // IDXGIAdapter2
        [PreserveSig] int GetDesc2(nint desc);

        // IDXGIAdapter3
        [PreserveSig] int RegisterHardwareContentProtectionTeardownStatusEvent(nint eventHandle, out uint cookie);
        [PreserveSig] void UnregisterHardwareContentProtectionTeardownStatus(uint cookie);

        /// <summary>Reads the budget and usage of one memory segment group of node <paramref name="nodeIndex"/>.</summary>
        [PreserveSig]
        int QueryVideoMemoryInfo(uint nodeIndex, DXGI_MEMORY_SEGMENT_GROUP memorySegmentGroup, out DXGI_QUERY_VIDEO_MEMORY_INFO videoMemoryInfo);
    }
}
