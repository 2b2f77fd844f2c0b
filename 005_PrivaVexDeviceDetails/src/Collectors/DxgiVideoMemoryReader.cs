using System.Runtime.InteropServices;
using PrivaVex.DeviceDetails.Collectors;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>
/// One physical adapter as DXGI 1.4 reports it, combining its immutable identity (vendor,
/// device, LUID) with the live video-memory accounting.
/// </summary>
/// <param name="Description">The adapter's marketing description string.</param>
/// <param name="VendorId">PCI vendor identifier.</param>
/// <param name="DeviceId">PCI device identifier.</param>
/// <param name="DedicatedVideoMemoryBytes">The dedicated video memory DXGI reports, in bytes.</param>
/// <param name="AdapterLuid">The adapter locally-unique identifier.</param>
/// <param name="BudgetBytes">
/// The OS-granted local (dedicated) video memory budget, in bytes; <c>null</c> when the
/// query could not be made.
/// </param>
/// <param name="LocalUsageBytes">Bytes of dedicated video memory currently in use across all processes, in bytes.</param>
/// <param name="NonLocalUsageBytes">Bytes of shared system memory currently committed to this adapter, in bytes.</param>
internal sealed record DxgiAdapterInfo(
    string Description,
    uint VendorId,
    uint DeviceId,
    long DedicatedVideoMemoryBytes,
    long AdapterLuid,
    long? BudgetBytes,
    long? LocalUsageBytes,
    long? NonLocalUsageBytes);

/// <summary>
/// Reads per-adapter video-memory accounting from DXGI 1.4
/// (<c>CreateDXGIFactory1</c> + <c>QueryVideoMemoryInfo</c>).
/// </summary>
/// <remarks>
/// DXGI's CurrentUsage counts this process's allocations alone, so the dedicated/shared usage
/// across all processes comes from the GPU Adapter Memory counters, matched by adapter LUID.
/// </remarks>
internal static class DxgiVideoMemoryReader
{
    /// <summary>
    /// EnumAdapters1 returns this once the index passes the last adapter. The literal exceeds
    /// int.MaxValue, hence the unchecked cast.
    /// </summary>
    private const int DxgiErrorNotFound = unchecked((int)0x887A0002);
    /// <summary>
    /// Caps the loop even if the not-found result never arrives.
    /// </summary>
    private const uint MaxAdapterEnumeration = 16;

    /// <summary>
    /// Enumerates the adapters and reads their video-memory accounting.
    /// </summary>
    /// <returns>
    /// One entry per adapter DXGI lists. Empty when DXGI is unavailable (missing
    /// <c>dxgi.dll</c>, a COM failure), so the caller can treat the whole read as a
    /// best-effort refinement over its existing GPU data.
    /// </returns>
    public static IReadOnlyList<DxgiAdapterInfo> Read()
    {
        var adapters = new List<DxgiAdapterInfo>();
        nint factoryPointer = nint.Zero;

        try
        {
            // The interface ID comes from the interop interface's Guid attribute.
            Guid factoryIid = typeof(DxgiInterop.IDXGIFactory1).GUID;
            int hr = DxgiInterop.CreateDXGIFactory1(ref factoryIid, out factoryPointer);
            // Either a failing HRESULT or a null pointer means DXGI is unusable here, so the
            // result is an empty list.
            if (hr != 0 || factoryPointer == nint.Zero)
            {
                return adapters;
            }

            // GetObjectForIUnknown hands back the runtime callable wrapper, so the cast to
            // IDXGIFactory1 below is spelled out.
            object raw;
            try
            {
                raw = Marshal.GetObjectForIUnknown(factoryPointer);
            }
            finally
            {
                // The wrapper holds its own reference; releasing the pointer leaves it as the
                // sole owner, so the usual ReleaseComObject teardown balances it out.
                Marshal.Release(factoryPointer);
                factoryPointer = nint.Zero;
            }

            // An object that is not a factory is released, and the result is an empty list.
            if (raw is not DxgiInterop.IDXGIFactory1 factory)
            {
                Marshal.ReleaseComObject(raw);
                return adapters;
            }

            var dedicatedUsage = PdhGpuUtilizationReader.TryRead("\\GPU Adapter Memory(*)\\Dedicated Usage")?.PerLuid;
            var sharedUsage = PdhGpuUtilizationReader.TryRead("\\GPU Adapter Memory(*)\\Shared Usage")?.PerLuid;

            try
            {
                for (uint index = 0; index < MaxAdapterEnumeration; index++)
                {
                    DxgiInterop.IDXGIAdapter3? adapter = null;
                    try
                    {
                        hr = factory.EnumAdapters1(index, out adapter);
                        if (hr != 0)
                        {
                            if (hr == DxgiErrorNotFound)
                            {
                                break;
                            }

                            // Any failure other than not-found skips this index and tries the next
                            // one.
                            continue;
                        }
                    }
                    catch (COMException exception) when (exception.HResult == DxgiErrorNotFound)
                    {
                        // A thrown not-found also ends enumeration, while any other COM failure
                        // only skips that index.
                        break;
                    }
                    catch (COMException)
                    {
                        continue;
                    }

                    // A success that returns no adapter is treated as the end of the list.
                    if (adapter is null)
                    {
                        break;
                    }

                    try
                    {
                        if (ReadAdapter(adapter, dedicatedUsage, sharedUsage) is { } info)
                        {
                            adapters.Add(info);
                        }
                    }
                    catch (COMException)
                    {
                        // One adapter's queries failing never cancels the others.
                    }
                    finally
                    {
                        // The adapter is released whether or not its read succeeded, including
                        // when ReadAdapter throws.
                        Marshal.ReleaseComObject(adapter);
                    }
                }
            }
            finally
            {
                // The factory is released only after every adapter has been enumerated and
                // released.
                Marshal.ReleaseComObject(factory);
            }
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or InvalidCastException)
        {
            // dxgi.dll absent, symbol missing, or the OS handed back a non-factory object:
            // the caller simply keeps the sensor-reported figures.
        }

        return adapters;
    }

    private static DxgiAdapterInfo? ReadAdapter(
        DxgiInterop.IDXGIAdapter3 adapter, IReadOnlyDictionary<long, double>? dedicatedUsage, IReadOnlyDictionary<long, double>? sharedUsage)
    {
        adapter.GetDesc1(out DxgiInterop.DXGI_ADAPTER_DESC1 desc);

        long? budget = null;
        long? localUsage = null;
        long? nonLocalUsage = null;

        // Each reading is independent: a failed query or a missing counter leaves only its own
        // field null, and the adapter entry is still returned.
        int hr = adapter.QueryVideoMemoryInfo(
            0u, DxgiInterop.DXGI_MEMORY_SEGMENT_GROUP.Local, out DxgiInterop.DXGI_QUERY_VIDEO_MEMORY_INFO localInfo);
        if (hr == 0)
        {
            budget = ClampToLong(localInfo.Budget);
        }

        if (dedicatedUsage?.TryGetValue(desc.AdapterLuid, out double dedicated) == true)
        {
            localUsage = (long)dedicated;
        }

        if (sharedUsage?.TryGetValue(desc.AdapterLuid, out double shared) == true)
        {
            nonLocalUsage = (long)shared;
        }

        // A null description becomes an empty string, and the description is trimmed.
        return new DxgiAdapterInfo(
            desc.Description?.Trim() ?? string.Empty,
            desc.VendorId,
            desc.DeviceId,
            ClampToLong(desc.DedicatedVideoMemory) ?? 0L,
            desc.AdapterLuid,
            budget,
            localUsage,
            nonLocalUsage);
    }

    /// <summary>
    /// Narrows a DXGI byte count to the signed <see cref="long"/> the rest of the library
    /// uses, saturating rather than wrapping on the (virtually unreachable) overflow case.
    /// </summary>
    private static long? ClampToLong(ulong value) => value > (ulong)long.MaxValue ? long.MaxValue : (long)value;
}
