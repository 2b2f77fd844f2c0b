using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.Migration.Services;

/// <summary>
/// <see cref="IRawDevice"/> over a <see cref="SafeFileHandle"/>: a physical drive
/// (<c>\\.\PhysicalDriveN</c>), a volume or shadow-copy device (<c>\\?\GLOBALROOT\...</c>), or a
/// plain image file. Reads past <see cref="Length"/> return fewer bytes.
/// </summary>
public sealed class Win32RawDevice : IRawDevice
{
    /// <summary>
    /// IOCTL_DISK_GET_LENGTH_INFO: CTL_CODE(IOCTL_DISK_BASE, 0x0017, METHOD_BUFFERED, FILE_READ_ACCESS);
    /// returns GET_LENGTH_INFORMATION (one 8-byte length).
    /// </summary>
    private const uint IoctlDiskGetLengthInfo = 0x0007405C;

    private readonly SafeFileHandle _handle;

    private Win32RawDevice(SafeFileHandle handle, long length)
    {
        _handle = handle;
        Length = length;
    }

    /// <inheritdoc />
    public long Length { get; }

    /// <summary>
    /// Opens <paramref name="path"/> for reading, or for reading and writing, sharing both with
    /// other handles.
    /// </summary>
    /// <param name="path">Device path or image file path.</param>
    /// <param name="writable">Whether the device is opened for writing too.</param>
    /// <returns>The open device; <see langword="null"/> when it cannot be opened or measured.</returns>
    public static IRawDevice? TryOpen(string path, bool writable)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        SafeFileHandle? handle = null;
        try
        {
            handle = File.OpenHandle(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
            // A device reports no file size, so its length comes from the disk driver.
            bool isDevice = path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal);
            long length;
            if (!isDevice)
            {
                length = RandomAccess.GetLength(handle);
            }
            else if (!NativeMethods.TryDeviceIoControl(handle, IoctlDiskGetLengthInfo, out length))
            {
                handle.Dispose();
                return null;
            }

            return new Win32RawDevice(handle, length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            handle?.Dispose();
            return null;
        }
    }

    /// <inheritdoc />
    public int Read(long offset, byte[] buffer, int count)
    {
        if (offset >= Length)
        {
            return 0;
        }

        int wanted = (int)Math.Min(count, Length - offset);
        int total = 0;
        while (total < wanted)
        {
            int read = RandomAccess.Read(_handle, buffer.AsSpan(total, wanted - total), offset + total);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    /// <inheritdoc />
    public void Write(long offset, byte[] buffer, int count)
        => RandomAccess.Write(_handle, new ReadOnlySpan<byte>(buffer, 0, count), offset);

    /// <inheritdoc />
    public void Dispose() => _handle.Dispose();
}
