using System.Runtime.InteropServices;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Queries physical memory over the native <see cref="NativeMemoryMethods.GlobalMemoryStatusEx"/> API.
/// </summary>
public sealed class SystemMemoryInfo : ISystemMemoryInfo
{
    /// <inheritdoc />
    public long TotalPhysicalBytes
    {
        get
        {
            // Every property read makes its own native call, so total and available may come from
            // different moments.
            TryQuery(out long total, out _);
            return total;
        }
    }

    /// <inheritdoc />
    public long AvailablePhysicalBytes
    {
        get
        {
            // This yields 0 when the query fails; callers treat 0 as "unknown".
            TryQuery(out _, out long available);
            return available;
        }
    }

    /// <summary>
    /// Queries the native API once, returning false when it reports no data.
    /// Byte counts saturate at <see cref="long.MaxValue"/> (only relevant above 8 EB).
    /// </summary>
    public static bool TryQuery(out long totalPhysicalBytes, out long availablePhysicalBytes)
    {
        totalPhysicalBytes = 0;
        availablePhysicalBytes = 0;

        MEMORYSTATUSEX status = new();
        // The API requires dwLength to be set to the structure size before the call.
        status.dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
        if (!NativeMemoryMethods.GlobalMemoryStatusEx(ref status))
        {
            return false;
        }

        totalPhysicalBytes = Saturate(status.ullTotalPhys);
        availablePhysicalBytes = Saturate(status.ullAvailPhys);
        return true;
    }

    /// <summary>
    /// Values above long.MaxValue are clamped instead of wrapping to negative.
    /// </summary>
    private static long Saturate(ulong value) => value > long.MaxValue ? long.MaxValue : (long)value;
}
