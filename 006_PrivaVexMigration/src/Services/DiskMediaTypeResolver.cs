using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Resolves the media type of a physical disk (HDD, SSD or NVMe) so the migration
/// UI can show it on the disk card.
///
/// Resolution order:
/// 1. WMI <c>MSFT_PhysicalDisk.MediaType</c> / <c>BusType</c> (rich - distinguishes HDD from
///    SSD and reports the physical bus).
/// 2. A direct <c>IOCTL_STORAGE_QUERY_PROPERTY</c> bus-type query (NVMe detection).
/// 3. <see cref="DiskMediaKind.Unknown"/> - transparently, never a guess.
///
/// Every acquisition step is best effort: WMI/managed discovery can throw COM,
/// access, enumerator or platform exceptions on a locked-down or minimal system, and a
/// restricted bus-type query can likewise throw or return nothing. None of that must
/// reach the UI as a raw exception - it simply degrades to "the next step" and finally
/// to <see cref="DiskMediaKind.Unknown"/>.
/// </summary>
public static class DiskMediaTypeResolver
{
    /// <summary>WMI <c>MSFT_PhysicalDisk.MediaType</c> value for a hard disk drive.</summary>
    public const long WmiMediaTypeHdd = 3;

    /// <summary>WMI <c>MSFT_PhysicalDisk.MediaType</c> value for a solid-state drive.</summary>
    public const long WmiMediaTypeSsd = 4;

    /// <summary>Storage bus type value for NVMe.</summary>
    public const long BusTypeNvme = 0x11;

    /// <summary>Byte offset of the bus-type field in the storage device descriptor.</summary>
    private const int BusTypeOffset = 0x1C;   // 28

    /// <summary>
    /// Size of a <c>STORAGE_PROPERTY_QUERY</c>: PropertyId(4) + QueryType(4) + AdditionalParameters(1)
    /// (padded to 4) = 12 bytes.
    /// </summary>
    private const int StoragePropertyQueryBytes = 12;

    /// <summary>Output buffer sized for the leading descriptor fields we read.</summary>
    private const int DescriptorBufferSize = 1024;

    /// <summary>Minimum descriptor bytes needed to reach the bus-type field.</summary>
    private const int MinimumDescriptorBytes = BusTypeOffset + sizeof(int);

    /// <summary>
    /// Classifies a disk from its WMI <c>MediaType</c> / <c>BusType</c> values.
    ///
    /// Precedence: an explicit SSD media type wins; then an explicit HDD media type;
    /// then an NVMe bus type is treated as SSD (NVMe is solid state); everything else
    /// (including a missing media type with an ordinary bus) is
    /// <see cref="DiskMediaKind.Unknown"/>.
    /// </summary>
    public static DiskMediaKind Classify(long? mediaType, long? busType)
    {
        // An explicit media type wins over the bus. For example, (media 3, bus 0x11) gives Hdd,
        // while (null, 0x11) gives Ssd.
        if (mediaType == WmiMediaTypeSsd)
        {
            return DiskMediaKind.Ssd;
        }

        if (mediaType == WmiMediaTypeHdd)
        {
            return DiskMediaKind.Hdd;
        }

        // NVMe is only consulted once neither media type matched, so a missing or unrecognised
        // media value can still be classified by bus.
        if (busType == BusTypeNvme)
        {
            return DiskMediaKind.Ssd;
        }

        return DiskMediaKind.Unknown;
    }

    /// <summary>
    /// Resolves the media type for a 0-based disk number, never throwing. A negative
    /// disk number resolves to <see cref="DiskMediaKind.Unknown"/> without touching WMI
    /// or any device path. Returns <see cref="DiskMediaKind.Unknown"/> whenever
    /// acquisition fails or WMI reports no useful bus/media type: every failure mode from
    /// the management or device-IO layer collapses to <see cref="DiskMediaKind.Unknown"/>
    /// rather than propagating.
    /// </summary>
    public static DiskMediaKind Resolve(int diskNumber)
    {
        // Returns before any device path is built from the number, so a negative number never
        // reaches WMI or the device layer.
        if (diskNumber < 0)
        {
            return DiskMediaKind.Unknown;
        }

        // A WMI result of Unknown also falls through, not just a WMI exception, so a disk WMI
        // lists without useful values still gets the bus-type query.
        try
        {
            DiskMediaKind fromWmi = TryResolveFromWmi(diskNumber);
            if (fromWmi != DiskMediaKind.Unknown)
            {
                return fromWmi;
            }
        }
        catch (Exception ex) when (ex is ManagementException
            || ex is UnauthorizedAccessException
            || ex is COMException
            || ex is InvalidCastException
            || ex is PlatformNotSupportedException
            || ex is IOException
            || ex is InvalidOperationException)
        {
            // WMI is not always available (minimal SKU, broken WMI repository, no
            // Storage namespace). Swallow and fall through to the direct bus-type
            // query; a total WMI failure must still leave the next step runnable.
        }

        try
        {
            // Exceptions outside the filter below still propagate, so the never-throw promise
            // holds only for these exception types.
            return TryResolveFromBusType(diskNumber);
        }
        catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException
            || ex is NotSupportedException)
        {
            // The bus-type query is itself best effort: a restricted volume/device
            // handle or a driver that rejects the query must not raise - this is the
            // documented "never a crash" contract, so collapse it to Unknown too.
            return DiskMediaKind.Unknown;
        }
    }

    /// <summary>
    /// Queries <c>root\microsoft\windows\storage</c> <c>MSFT_PhysicalDisk</c> for the
    /// disk whose <c>DeviceId</c> equals <paramref name="diskNumber"/> and classifies
    /// its <c>MediaType</c> / <c>BusType</c>. Returns <see cref="DiskMediaKind.Unknown"/>
    /// when no matching disk is exposed with useful values.
    /// </summary>
    private static DiskMediaKind TryResolveFromWmi(int diskNumber)
    {
        // Invariant formatting keeps the number's text stable across locales, so it can be
        // compared to the DeviceId text ordinally. "03" would not match 3.
        string diskNumberText = diskNumber.ToString(CultureInfo.InvariantCulture);

        using ManagementObjectSearcher searcher = new(
            @"root\Microsoft\Windows\Storage",
            "SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk");
        using ManagementObjectCollection results = searcher.Get();

        // The first disk with a matching DeviceId decides the result, even when it classifies as
        // Unknown; later entries are never examined.
        foreach (ManagementBaseObject baseObject in results)
        {
            using ManagementObject disk = (ManagementObject)baseObject;

            // Convert.ToString turns a null DeviceId into an empty string, which never equals a
            // formatted non-negative number.
            string? deviceId = Convert.ToString(
                disk["DeviceId"], CultureInfo.InvariantCulture);

            if (!string.Equals(deviceId, diskNumberText, StringComparison.Ordinal))
            {
                continue;
            }

            // Absent properties become null, and Classify treats null as "not reported" rather
            // than as a value.
            long? mediaType = ToNullableInt64(disk["MediaType"]);
            long? busType = ToNullableInt64(disk["BusType"]);
            return Classify(mediaType, busType);
        }

        return DiskMediaKind.Unknown;
    }

    /// <summary>
    /// Issues <c>IOCTL_STORAGE_QUERY_PROPERTY</c> for
    /// <see cref="NativeMethods.IOCTL_STORAGE_QUERY_PROPERTY"/> against the physical
    /// drive and reads the bus type from the device descriptor. Used as a fallback
    /// when WMI gives nothing useful (e.g. the Storage WMI namespace is unavailable).
    /// The device handle is always released; returns
    /// <see cref="DiskMediaKind.Unknown"/> if the query produces no usable descriptor.
    /// </summary>
    private static DiskMediaKind TryResolveFromBusType(int diskNumber)
    {
        using SafeFileHandle handle = NativeMethods.OpenDevice(
            DiskLayoutReader.DevicePath(diskNumber), NativeMethods.GENERIC_READ, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);

        if (handle == null)
        {
            return DiskMediaKind.Unknown;
        }

        byte[] query = new byte[StoragePropertyQueryBytes];

        if (!NativeMethods.TryDeviceIoControl(
                handle,
                NativeMethods.IOCTL_STORAGE_QUERY_PROPERTY,
                query,
                DescriptorBufferSize,
                out byte[] output,
                out int bytesReturned))
        {
            return DiskMediaKind.Unknown;
        }

        // Reading four bytes at offset 28 needs at least 32 bytes. Without both checks,
        // BitConverter would throw ArgumentException, which the caller's filter does not catch.
        if (bytesReturned < MinimumDescriptorBytes || output.Length < MinimumDescriptorBytes)
        {
            return DiskMediaKind.Unknown;
        }

        // Only the bus type is read here, so this path can yield Ssd for NVMe but never Hdd; an
        // ordinary SATA disk stays Unknown.
        long busType = BitConverter.ToInt32(output, BusTypeOffset);
        return Classify(mediaType: null, busType: busType);
    }

    /// <summary>
    /// Converts a nullable WMI property value to <see langword="long"/>, mapping
    /// <see langword="null"/> / <see cref="DBNull"/> to <see langword="null"/>.
    /// </summary>
    private static long? ToNullableInt64(object? value)
    {
        // WMI reports unset properties as null, and DBNull is also accepted, so neither is passed
        // to Convert.
        if (value is null || value is DBNull)
        {
            return null;
        }

        // The boxed integer type differs by property, and Convert widens any integral type to
        // long.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
}
