using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;
using Win32 = PrivaVex.Core.Native.NativeMethods;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Identity enrichment.
/// <para>
/// Primary: <c>IOCTL_STORAGE_QUERY_PROPERTY</c> / <c>StorageDeviceProperty</c>
/// returns the device's own descriptor - Model, SerialNumber, FirmwareRevision
/// and the <b>bus type</b> (NVMe / SATA / USB ...).
/// </para>
/// <para>
/// Fallback: <c>Win32_DiskDrive</c> WQL in <c>root\CIMV2</c>. Fields come back
/// null when the service is unavailable, so callers always treat them as optional.
/// </para>
/// </summary>
public sealed class IdentityReader
{
    /// <summary>
    /// 1 KiB is the whole output buffer. ReadDescriptor passes the parser at most this many bytes,
    /// even if the driver reports a larger count.
    /// </summary>
    private const int DescriptorBufferSize = 0x400;

    /// <summary>
    /// Reads the identity descriptor for one physical drive. The
    /// <c>Win32_DiskDrive</c> answer (<paramref name="fallback"/>) fills in any
    /// field the direct descriptor left blank (for example on virtual disks).
    /// </summary>
    public StorageDeviceIdentity Read(string devicePath, int diskNumber, Win32DiskDriveInfo? fallback = null)
    {
        // If the open or the IOCTL fails, start from an all-null identity with BusTypeUnknown so
        // the WMI fallback can still fill the text fields. The bus type itself has no fallback.
        var identity = ReadDescriptor(devicePath)
            ?? new StorageDeviceIdentity(null, null, null, STORAGE_BUS_TYPE.BusTypeUnknown);

        string? model = identity.Model;
        string? serial = identity.Serial;
        string? firmware = identity.Firmware;

        if (fallback is not null)
        {
            // ??= keeps every value the descriptor supplied. WMI only fills fields still null, and
            // whitespace-only WMI values stay null.
            model ??= Normalize(fallback.Model);
            serial ??= Normalize(fallback.Serial);
            firmware ??= Normalize(fallback.Firmware);
        }

        // The with-expression keeps BusType and any other descriptor fields unchanged.
        return identity with { Model = model, Serial = serial, Firmware = firmware };
    }

    /// <summary>
    /// Returns a <c>DeviceIndex -> Win32_DiskDrive</c> lookup built with one WMI
    /// query. If the WinMgmt service is unavailable the WMI errors are swallowed
    /// and whatever was collected so far is returned.
    /// </summary>
    public static IReadOnlyDictionary<int, Win32DiskDriveInfo> QueryWin32DiskDrives()
    {
        // Created outside the try so disks read before a WMI error are still returned.
        var result = new Dictionary<int, Win32DiskDriveInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2",
                "SELECT Index, Model, SerialNumber, FirmwareRevision, InterfaceType FROM Win32_DiskDrive");
            using ManagementObjectCollection disks = searcher.Get();

            foreach (ManagementObject disk in disks)
            {
                // Disposes each ManagementObject inside the loop rather than when the collection
                // is disposed.
                using (disk)
                {
                    object? indexObject = disk["Index"];
                    if (indexObject is null)
                    {
                        // A row without Index cannot be keyed, so it is skipped.
                        continue;
                    }

                    // A conversion error here ends the whole loop through the catch below. The
                    // result then holds only the disks read before it.
                    int index = System.Convert.ToInt32(indexObject, CultureInfo.InvariantCulture);
                    // The indexer assignment means a duplicate Index keeps the last row instead of
                    // throwing.
                    result[index] = new Win32DiskDriveInfo(
                        index,
                        Normalize(ReadString(disk, "Model")),
                        Normalize(ReadString(disk, "SerialNumber")),
                        Normalize(ReadString(disk, "FirmwareRevision")),
                        Normalize(ReadString(disk, "InterfaceType")));
                }
            }
        }
        catch (Exception ex) when (
            ex is ManagementException or UnauthorizedAccessException or COMException or InvalidCastException
                or FormatException or PlatformNotSupportedException)
        {
            // WinMgmt unavailable: identity falls back to absent fields. This is
            // a plain return, not a rethrow.
        }

        return result;
    }

    private static StorageDeviceIdentity? ReadDescriptor(string devicePath)
    {
        using Microsoft.Win32.SafeHandles.SafeFileHandle? handle = Win32.OpenDevice(
            devicePath,
            (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES,
            (uint)(FILE_SHARE.FILE_SHARE_READ | FILE_SHARE.FILE_SHARE_WRITE));
        // Null lets Read fall back to the all-null identity.
        if (handle is null)
        {
            return null;
        }

        STORAGE_PROPERTY_QUERY query = new()
        {
            PropertyId = STORAGE_PROPERTY_ID.StorageDeviceProperty,
            QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
        };

        byte[] input = new byte[Marshal.SizeOf<STORAGE_PROPERTY_QUERY>()];
        MemoryMarshal.Write(input, in query);

        byte[] output = new byte[DescriptorBufferSize];

        // A reported success with zero bytes returned is also treated as no descriptor.
        if (!Win32.TryDeviceIoControl(handle, Win32.IOCTL_STORAGE_QUERY_PROPERTY, input, output, out int returned)
            || returned <= 0)
        {
            return null;
        }

        // Slicing to the returned count keeps the parser off the zero-filled tail of the buffer.
        return StorageDescriptorParser.Parse(output.AsSpan(0, Math.Min(returned, output.Length)));
    }

    private static string? ReadString(ManagementObject disk, string property)
    {
        try
        {
            // The as-cast turns a non-string property into null instead of throwing.
            return disk[property] as string;
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>
    /// "  ABC  " becomes "ABC"; null, "" and "   " all become null.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
