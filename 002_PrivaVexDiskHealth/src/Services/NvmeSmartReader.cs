using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;
using Win32 = PrivaVex.Core.Native.NativeMethods;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Reads the NVMe SMART / Health Information log (log page 0x02, 512
/// bytes) via <c>IOCTL_STORAGE_QUERY_PROPERTY</c> with
/// <c>STORAGE_PROTOCOL_COMMAND</c>.
/// <list type="bullet">
///   <item><description>If the GENERIC_READ | GENERIC_WRITE open is refused, the
///   device is reopened with FILE_READ_ATTRIBUTES. Every open attempt specifies
///   FILE_SHARE_READ | FILE_SHARE_WRITE.</description></item>
///   <item><description>Before returning success the 512-byte log is verified to
///   lie within the returned output.</description></item>
///   <item><description>If the log cannot be read, the result is unavailable and
///   carries the temperature from <c>StorageDeviceTemperatureProperty</c> when
///   that still answers.</description></item>
/// </list>
/// </summary>
public sealed class NvmeSmartReader
{
    /// <summary>
    /// DataType value selecting a log page request.
    /// </summary>
    private const uint NvmeDataTypeLogPage = 0x00000002;
    /// <summary>
    /// Log page 0x02 is the SMART/Health Information log.
    /// </summary>
    private const uint NvmeSmartLogPageId = 0x02;

    // Sub-value 0 is tried first, then 0xFFFFFFFF.
    private const uint RetrySubValue = 0xFFFFFFFF;

    /// <summary>
    /// Byte size of the descriptor at the start of the output. Log offsets below it are raised to
    /// it.
    /// </summary>
    private const int DescriptorSize = 48;
    /// <summary>
    /// More is requested than the 512 bytes used. The output buffer is 48 + 4096 = 4144 bytes.
    /// </summary>
    private const uint RequestedProtocolDataLength = 4096;

    /// <summary>
    /// Put in front of every reason reported once the device was opened but the
    /// health log could not be used - see <see cref="Read"/>. Sentence-form with a
    /// trailing space so the failure reason can simply be appended.
    /// </summary>
    private const string UnavailableReasonPrefix =
        "This system's storage stack rejected the NVMe health log (Win32 87) - disk "
        + "temperature is still reported through the Windows temperature property; "
        + "SMART health data is unavailable on this system. ";

    private readonly Action<string>? _log;

    public NvmeSmartReader(Action<string>? log = null)
    {
        _log = log;
    }

    public NvmeSmartResult Read(string devicePath)
    {
        using Microsoft.Win32.SafeHandles.SafeFileHandle? handle = OpenForQuery(devicePath);
        if (handle is null)
        {
            return NvmeSmartResult.Unavailable(
                "The device could not be opened for NVMe queries.",
                null);
        }

        (byte[]? log, string? failureReason) = ReadHealthLog(handle);
        // A log that parses but reports IsAvailable false takes the same temperature fallback as a
        // failed read.
        if (log is not null)
        {
            NvmeSmartData data = NvmeSmartParser.Parse(log);
            if (data.IsAvailable)
            {
                return NvmeSmartResult.FromData(data);
            }
        }

        // The SMART log could not be used, but Windows' own storage temperature
        // property often still succeeds while the pass-through query is refused.
        // Surface that temperature together with the unavailable message.
        double? fallbackTemperature = StorageTemperaturePropertyReader.Read(handle);
        // The temperature is queried on the same handle, which stays open until Read returns.
        return NvmeSmartResult.Unavailable(
            UnavailableReasonPrefix + (failureReason ?? "The NVMe SMART/Health log page (0x02) could not be read."),
            fallbackTemperature);
    }

    private Microsoft.Win32.SafeHandles.SafeFileHandle? OpenForQuery(string devicePath)
    {
        // Try GENERIC_READ | GENERIC_WRITE first, then retry with
        // FILE_READ_ATTRIBUTES. Both attempts use full read/write sharing.
        SafeFileHandle? handle = Win32.OpenDevice(
            devicePath,
            (uint)(FILE_ACCESS.GENERIC_READ | FILE_ACCESS.GENERIC_WRITE),
            (uint)(FILE_SHARE.FILE_SHARE_READ | FILE_SHARE.FILE_SHARE_WRITE));
        if (handle is not null)
        {
            return handle;
        }

        // Logged only when the first open fails. Any later failure returns null to Read.
        Log("NVMe query: the GENERIC_READ | GENERIC_WRITE open failed; retrying with FILE_READ_ATTRIBUTES.");
        return Win32.OpenDevice(
            devicePath,
            (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES,
            (uint)(FILE_SHARE.FILE_SHARE_READ | FILE_SHARE.FILE_SHARE_WRITE));
    }

    // Returns the 512-byte log page, or null plus an aggregate reason if every
    // (property id, sub-value) combination failed. Both property ids are tried
    // (StorageAdapterProtocolSpecificProperty first, then
    // StorageDeviceProtocolSpecificProperty); for each, the sub-value falls back
    // from 0 to 0xFFFFFFFF.
    private (byte[]? Log, string? FailureReason) ReadHealthLog(SafeFileHandle handle)
    {
        var failures = new List<string>();
        // The first successful combination returns at once. At most four attempts are made and
        // recorded in the reason.
        foreach (STORAGE_PROPERTY_ID propertyId in PropertyOrder)
        {
            foreach (uint subValue in SubValueOrder)
            {
                if (TryQueryHealthLog(handle, propertyId, subValue, out byte[]? log, out int win32Error))
                {
                    Log($"NVMe query: property {(uint)propertyId}, sub-value 0x{subValue:X8} succeeded.");
                    return (log, null);
                }

                string attempt = $"property {(uint)propertyId}, sub-value 0x{subValue:X8}, Win32 error {win32Error}";
                failures.Add(attempt);
                Log($"NVMe query failed: {attempt}.");
            }
        }

        string reason = "The NVMe SMART/Health log page (0x02) could not be read ("
            + string.Join("; ", failures) + ").";
        return (null, reason);
    }

    private static bool TryQueryHealthLog(
        SafeFileHandle handle,
        STORAGE_PROPERTY_ID propertyId,
        uint subValue,
        out byte[]? log,
        out int win32Error)
    {
        log = null;
        win32Error = 0;

        int protocolSpecificSize = Marshal.SizeOf<STORAGE_PROTOCOL_SPECIFIC_DATA>();

        var protocolSpecific = new STORAGE_PROTOCOL_SPECIFIC_DATA
        {
            ProtocolType = STORAGE_PROTOCOL_TYPE.ProtocolTypeNvme,
            DataType = NvmeDataTypeLogPage,
            ProtocolDataRequestValue = NvmeSmartLogPageId,
            ProtocolDataRequestSubValue = subValue,
            ProtocolDataOffset = (uint)protocolSpecificSize,
            ProtocolDataLength = RequestedProtocolDataLength,
        };

        // Input: STORAGE_PROPERTY_QUERY { PropertyId; QueryType = PropertyStandardQuery; AdditionalParameters[1] }
        int inputSize = 8 + protocolSpecificSize; // fixed header (8) + protocol-specific block
        // 8 bytes cover PropertyId and QueryType (4 each), followed by the protocol-specific
        // block.
        byte[] input = new byte[inputSize];
        // Each span is exactly 4 bytes, so the write always fits and its result is not checked.
        BitConverter.TryWriteBytes(input.AsSpan(0, 4), (uint)propertyId);
        BitConverter.TryWriteBytes(input.AsSpan(4, 4), (uint)STORAGE_QUERY_TYPE.PropertyStandardQuery);
        MemoryMarshal.Write(input.AsSpan(8, protocolSpecificSize), in protocolSpecific);

        // Output: STORAGE_PROTOCOL_DATA_DESCRIPTOR (48 bytes, incl. 4 bytes
        // padding) followed by the requested protocol data length.
        int outputSize = DescriptorSize + (int)RequestedProtocolDataLength;
        byte[] output = new byte[outputSize];

        if (!Win32.TryDeviceIoControl(handle, Win32.IOCTL_STORAGE_QUERY_PROPERTY, input, output, out int returned))
        {
            win32Error = Marshal.GetLastWin32Error();
            return false;
        }

        // Fewer bytes than the descriptor means the offset field below was never filled.
        if (returned < DescriptorSize)
        {
            win32Error = returned;
            return false;
        }

        // Reads from byte 0, so output must be at least the descriptor size; the check above
        // guarantees it.
        var descriptor = MemoryMarshal.Read<STORAGE_PROTOCOL_DATA_DESCRIPTOR>(output);
        int logOffset = (int)descriptor.ProtocolSpecificData.ProtocolDataOffset;
        // ProtocolSpecificData.ProtocolDataOffset is relative to the
        // ProtocolSpecificData field itself, which begins at byte 8 of the
        // descriptor output. An offset below 48 is shifted by that field start,
        // then clamped so an out-of-range value still can't read before the log.
        if (logOffset < DescriptorSize)
        {
            // Worked example: offset 44 becomes 52 and is kept. Offset 20 becomes 28 and is then
            // raised to 48.
            logOffset += 8;
        }
        if (logOffset < DescriptorSize)
        {
            logOffset = DescriptorSize;
        }

        // With offset 48 the driver must return at least 560 bytes. Within the 4144-byte buffer
        // the offset can be at most 3632.
        if (logOffset + NvmeSmartParser.LogPageSize > returned || logOffset + NvmeSmartParser.LogPageSize > output.Length)
        {
            win32Error = logOffset;
            return false;
        }

        // Only surface bytes that were actually returned.
        log = output[logOffset..(logOffset + NvmeSmartParser.LogPageSize)];
        return true;
    }

    private void Log(string message)
    {
        // Messages go both to the optional callback and to Trace.
        _log?.Invoke(message);
        Trace.WriteLine(message);
    }

    /// <summary>
    /// Adapter property first, device property second. Reordering changes which answer wins.
    /// </summary>
    private static readonly STORAGE_PROPERTY_ID[] PropertyOrder = new[]
    {
        STORAGE_PROPERTY_ID.StorageAdapterProtocolSpecificProperty,
        STORAGE_PROPERTY_ID.StorageDeviceProtocolSpecificProperty,
    };

    /// <summary>
    /// 0 first, then the retry value, for each property id.
    /// </summary>
    private static readonly uint[] SubValueOrder = new[]
    {
        0u,
        RetrySubValue,
    };
}
