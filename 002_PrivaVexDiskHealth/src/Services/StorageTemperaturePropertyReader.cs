using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Parsing;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Reads the current temperature (Celsius) the port driver reports, via
/// <c>IOCTL_STORAGE_QUERY_PROPERTY</c> with <c>StorageDeviceTemperatureProperty</c> — a low-level
/// temperature source (no WMI, no SMART attribute decode), used as a fallback when the SMART-attribute
/// and NVMe-health-log temperature sources came back empty. <see langword="null"/> means the driver
/// reported no usable temperature under this property either.
/// </summary>
public static class StorageTemperaturePropertyReader
{
    /// <summary>
    /// 256 bytes is the most the driver can return. The parser sees only the bytes actually
    /// returned.
    /// </summary>
    private const int TemperatureBufferSize = 256;

    /// <summary>
    /// Issues the property query against an already-open device handle. <see langword="null"/> when the
    /// device returned no parseable temperature (failed DeviceIoControl, an empty buffer, or an
    /// out-of-range value).
    /// </summary>
    public static double? Read(SafeFileHandle handle)
    {
        var query = new STORAGE_PROPERTY_QUERY
        {
            PropertyId = STORAGE_PROPERTY_ID.StorageDeviceTemperatureProperty,
            QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
        };

        // The query struct is serialized into a byte buffer sized to its marshalled layout,
        // because that is the form the IOCTL input takes.
        var input = new byte[System.Runtime.InteropServices.Marshal.SizeOf<STORAGE_PROPERTY_QUERY>()];
        System.Runtime.InteropServices.MemoryMarshal.Write(input, in query);

        var output = new byte[TemperatureBufferSize];
        // A failed call and a call that returns zero bytes both count as no reading.
        if (!NativeMethods.TryDeviceIoControl(handle, NativeMethods.IOCTL_STORAGE_QUERY_PROPERTY, input, output, out var returned) ||
            returned <= 0)
        {
            return null;
        }

        // Clamping to the buffer length keeps the span within the array if the reported count
        // exceeds it.
        return StorageTemperatureParser.ParseCelsius(System.MemoryExtensions.AsSpan(output, 0, Math.Min(returned, output.Length)));
    }

    /// <summary>Opens <paramref name="devicePath"/> and issues <see cref="Read(SafeFileHandle)"/>.</summary>
    public static double? Read(string devicePath)
    {
        // Read and write sharing lets this open coexist with other handles to the same disk. A
        // device that cannot be opened gives null, not an exception.
        using var handle = NativeMethods.OpenDevice(
            devicePath,
            NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        return handle is null ? null : Read(handle);
    }
}
