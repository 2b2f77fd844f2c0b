/*
 * Samples a PDH counter over a short interval and reduces the per-instance readings to one sum per
 * adapter LUID plus an overall figure. TryRead opens a query, adds the counter, collects twice
 * around a sleep and then passes the counter handle to ReadArray. ReadArray sizes, fills and walks
 * the formatted array in unmanaged memory and uses GpuInstanceNameParser to map instance names to
 * LUIDs. The query handle is closed in the finally on every path.
 */
using System.Runtime.InteropServices;
using System.Threading;
using PrivaVex.DeviceDetails.Parsing;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>
/// Samples GPU engine utilization, and the adapters' memory counters, through PDH. Any failing
/// PDH status, or a pdh.dll that cannot be loaded or lacks an entry point, yields null instead of an exception.
/// </summary>
internal static class PdhGpuUtilizationReader
{
    /// <summary>
    /// Asks PDH for values formatted as doubles, which matches the DoubleValue field read from each
    /// item.
    /// </summary>
    private const uint PdhFmtDouble = 0x00000200;
    /// <summary>
    /// Status that the sizing call returns when the empty buffer is too small; bufferSize then
    /// holds the byte count it needs.
    /// </summary>
    private const uint PdhMoreData = 0x800007D2;
    private const int SampleDelayMilliseconds = 120;

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQueryW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(
        string? dataSource,
        nint userData,
        out nint query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(
        nint query,
        string fullCounterPath,
        nint userData,
        out nint counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData", ExactSpelling = true)]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW", ExactSpelling = true)]
    private static extern uint PdhGetFormattedCounterArrayW(
        nint counter,
        uint format,
        ref uint bufferSize,
        out uint itemCount,
        nint buffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery", ExactSpelling = true)]
    private static extern uint PdhCloseQuery(nint query);

    /// <summary>Samples the GPU engines' utilization percentage.</summary>
    public static PdhGpuUtilization? TryRead() => TryRead("\\GPU Engine(*)\\Utilization Percentage");

    /// <summary>Samples a GPU counter across its instances, summed per adapter LUID.</summary>
    public static PdhGpuUtilization? TryRead(string counterPath)
    {
        nint query = nint.Zero;
        nint counter = nint.Zero;

        try
        {
            if (PdhOpenQueryW(null, nint.Zero, out query) != 0)
            {
                return null;
            }

            // The English variant resolves the counter path whatever the system's display language
            // is.
            if (PdhAddEnglishCounterW(
                    query,
                    counterPath,
                    nint.Zero,
                    out counter) != 0)
            {
                return null;
            }

            // A second collection produces a rate calculation for the GPU Engine counters.
            if (PdhCollectQueryData(query) != 0)
            {
                return null;
            }

            // The rate from the second collection covers this 120 ms gap, and both collections
            // must succeed or the method returns null.
            Thread.Sleep(SampleDelayMilliseconds);

            if (PdhCollectQueryData(query) != 0)
            {
                return null;
            }

            return ReadArray(counter);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only load and binding failures of pdh.dll are turned into null here; any other
            // exception still reaches the caller.
            return null;
        }
        finally
        {
            // Closing the query also releases the counter added to it, so only the query handle is
            // tracked for cleanup.
            if (query != nint.Zero)
            {
                PdhCloseQuery(query);
            }
        }
    }

    private static PdhGpuUtilization? ReadArray(nint counter)
    {
        uint bufferSize = 0;
        // This first call passes a null buffer only to learn the byte count. Any other status, or
        // a size of zero, means there is nothing to read.
        uint initialStatus = PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref bufferSize, out _, nint.Zero);
        if (initialStatus != PdhMoreData || bufferSize == 0)
        {
            return null;
        }

        nint buffer = Marshal.AllocHGlobal((int)bufferSize);

        try
        {
            uint status = PdhGetFormattedCounterArrayW(
                counter,
                PdhFmtDouble,
                ref bufferSize,
                out uint itemCount,
                buffer);

            if (status != 0)
            {
                return null;
            }

            int itemSize = Marshal.SizeOf<PdhFmtCounterValueItemW>();
            var byAdapterLuid = new Dictionary<long, double>();
            double overallTotal = 0;

            for (uint index = 0; index < itemCount; index++)
            {
                // Items sit back to back in the buffer. In a 64-bit process each one is 24 bytes
                // (an 8-byte name pointer plus the 16-byte value), so index 2 starts at byte 48.
                nint itemPtr = nint.Add(buffer, (int)index * itemSize);
                PdhFmtCounterValueItemW item = Marshal.PtrToStructure<PdhFmtCounterValueItemW>(itemPtr);

                // An instance whose own status is non-zero has no valid value and counts toward
                // neither total.
                if (item.Value.CStatus != 0)
                {
                    continue;
                }

                double value = item.Value.DoubleValue;
                if (double.IsNaN(value) || value < 0)
                {
                    continue;
                }

                // The name is read while the buffer is still allocated, because PDH stores the
                // instance strings inside that same buffer.
                string? instanceName = Marshal.PtrToStringUni(item.Name);
                // Every accepted reading adds to the overall total, even when its name yields no
                // LUID.
                overallTotal += value;

                if (GpuInstanceNameParser.TryParseLuid(instanceName, out long luid))
                {
                    byAdapterLuid[luid] = byAdapterLuid.TryGetValue(luid, out double existing)
                        ? existing + value
                        : value;
                }
            }

            // Only the overall figure is clamped. Readings of 60 and 70 give an overall 100, while
            // a single adapter holding both keeps 130.
            return new PdhGpuUtilization(byAdapterLuid, Math.Clamp(overallTotal, 0, 100));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Mirrors the native value: a 4-byte status, then a union whose double sits at offset 8 for
    /// alignment.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PdhFmtCounterValue
    {
        [FieldOffset(0)]
        public uint CStatus;

        [FieldOffset(8)]
        public double DoubleValue;
    }

    /// <summary>
    /// Sequential layout: the name pointer comes first, then the value.
    /// </summary>
    private struct PdhFmtCounterValueItemW
    {
        public nint Name;
        public PdhFmtCounterValue Value;
    }
}
