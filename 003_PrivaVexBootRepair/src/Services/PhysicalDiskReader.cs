using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Reads raw sectors from <c>\\.\PhysicalDriveN</c>. Opening a disk for queries needs no
/// elevation, reading its sectors does; a read that fails returns null.
/// </summary>
public sealed class PhysicalDiskReader : IDiskSectorReader
{
    // DISK_GEOMETRY_EX: DISK_GEOMETRY (Cylinders 8, MediaType 4, TracksPerCylinder 4,
    // SectorsPerTrack 4, BytesPerSector 4) followed by the LARGE_INTEGER DiskSize.
    private const int GeometryBufferSize = 256;
    private const int BytesPerSectorOffset = 20;
    private const int DiskSizeOffset = 24;
    private const uint DefaultBytesPerSector = 512;

    /// <summary>The device path of a physical disk, e.g. <c>\\.\PhysicalDrive0</c>.</summary>
    public static string DevicePath(int diskNumber) => @"\\.\PhysicalDrive" + diskNumber.ToString(CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public bool Exists(int diskNumber)
    {
        using SafeFileHandle? handle = Open(diskNumber, 0);
        return handle is not null;
    }

    /// <inheritdoc />
    public long? GetSize(int diskNumber)
    {
        byte[]? geometry = ReadGeometry(diskNumber);
        return geometry is null ? null : BinaryPrimitives.ReadInt64LittleEndian(geometry.AsSpan(DiskSizeOffset, 8));
    }

    /// <inheritdoc />
    public uint GetBytesPerSector(int diskNumber)
    {
        byte[]? geometry = ReadGeometry(diskNumber);
        uint bytesPerSector = geometry is null ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(geometry.AsSpan(BytesPerSectorOffset, 4));
        return bytesPerSector == 0 ? DefaultBytesPerSector : bytesPerSector;
    }

    /// <summary>
    /// Reads <paramref name="length"/> bytes at <paramref name="offset"/>. The disk only accepts
    /// whole sectors, so the span read is widened to sector bounds and the asked-for bytes are
    /// cut out of it.
    /// </summary>
    public byte[]? Read(int diskNumber, long offset, int length)
    {
        if (offset < 0 || length <= 0)
        {
            return null;
        }

        long sectorSize = GetBytesPerSector(diskNumber);
        long start = offset - offset % sectorSize;
        long end = (offset + length + sectorSize - 1) / sectorSize * sectorSize;
        if (end - start > int.MaxValue)
        {
            return null;
        }

        using SafeFileHandle? handle = Open(diskNumber, NativeMethods.GENERIC_READ);
        if (handle is null)
        {
            return null;
        }

        var buffer = new byte[end - start];
        try
        {
            int filled = 0;
            while (filled < buffer.Length)
            {
                int read = RandomAccess.Read(handle, buffer.AsSpan(filled), start + filled);
                if (read <= 0)
                {
                    return null;
                }

                filled += read;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }

        return buffer.AsSpan((int)(offset - start), length).ToArray();
    }

    private static SafeFileHandle? Open(int diskNumber, uint access) =>
        NativeMethods.OpenDevice(DevicePath(diskNumber), access, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);

    private static byte[]? ReadGeometry(int diskNumber)
    {
        using SafeFileHandle? handle = Open(diskNumber, 0);
        if (handle is null)
        {
            return null;
        }

        return NativeMethods.TryDeviceIoControl(handle, IoctlCodes.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, GeometryBufferSize, out byte[] output, out int returned)
            && returned >= DiskSizeOffset + 8
            ? output
            : null;
    }
}
