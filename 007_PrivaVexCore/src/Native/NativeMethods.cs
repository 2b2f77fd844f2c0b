using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PrivaVex.Core.Native;

/// <summary>
/// kernel32 P/Invoke declarations and the thin wrappers the parts call: device opening,
/// DeviceIoControl, firmware type, system times and raw firmware tables.
/// </summary>
public static class NativeMethods
{
    /// <summary>GENERIC_READ access right.</summary>
    public const uint GENERIC_READ = 0x80000000;

    /// <summary>GENERIC_WRITE access right.</summary>
    public const uint GENERIC_WRITE = 0x40000000;

    /// <summary>FILE_SHARE_READ share mode.</summary>
    public const uint FILE_SHARE_READ = 0x00000001;

    /// <summary>FILE_SHARE_WRITE share mode.</summary>
    public const uint FILE_SHARE_WRITE = 0x00000002;

    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY (0x2D1400).</summary>
    public const uint IOCTL_STORAGE_QUERY_PROPERTY = IoctlCodes.IOCTL_STORAGE_QUERY_PROPERTY;

    /// <summary>IOCTL_ATA_PASS_THROUGH (0x4D02C).</summary>
    public const uint IOCTL_ATA_PASS_THROUGH = IoctlCodes.IOCTL_ATA_PASS_THROUGH;

    /// <summary>IOCTL_SCSI_PASS_THROUGH_DIRECT (0x4D014).</summary>
    public const uint IOCTL_SCSI_PASS_THROUGH_DIRECT = IoctlCodes.IOCTL_SCSI_PASS_THROUGH_DIRECT;

    /// <summary>FSCTL_GET_NTFS_VOLUME_DATA (0x90064).</summary>
    public const uint FSCTL_GET_NTFS_VOLUME_DATA = IoctlCodes.FSCTL_GET_NTFS_VOLUME_DATA;

    /// <summary>FSCTL_GET_VOLUME_BITMAP (0x9006F).</summary>
    public const uint FSCTL_GET_VOLUME_BITMAP = IoctlCodes.FSCTL_GET_VOLUME_BITMAP;

    private const uint OPEN_EXISTING = 3;

    /// <summary>
    /// Opens a device or volume path (e.g. <c>\\.\PhysicalDrive0</c>, <c>\\.\C:</c>) with
    /// <c>OPEN_EXISTING</c>.
    /// </summary>
    /// <param name="path">Device path.</param>
    /// <param name="desiredAccess">Access rights (GENERIC_READ, FILE_READ_ATTRIBUTES, ...).</param>
    /// <param name="shareMode">FILE_SHARE_* bits.</param>
    /// <returns>The open handle, or <see langword="null"/> when the device cannot be opened.</returns>
    public static SafeFileHandle? OpenDevice(string path, uint desiredAccess, uint shareMode)
    {
        SafeFileHandle handle = CreateFileW(path, desiredAccess, shareMode, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }

        return handle;
    }

    /// <summary>
    /// Sends <paramref name="ioControlCode"/> with separate input and output buffers.
    /// <see cref="Marshal.GetLastWin32Error"/> holds the error after a failed call.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <param name="ioControlCode">IOCTL/FSCTL code.</param>
    /// <param name="input">Input buffer, or <see langword="null"/> for none.</param>
    /// <param name="output">Output buffer, or <see langword="null"/> for none.</param>
    /// <param name="bytesReturned">Bytes the driver reported, also on failure.</param>
    /// <returns><see langword="true"/> when DeviceIoControl succeeded.</returns>
    public static bool TryDeviceIoControl(SafeFileHandle handle, uint ioControlCode, byte[]? input, byte[]? output, out int bytesReturned)
        => DeviceIoControl(handle, ioControlCode, input, input?.Length ?? 0, output, output?.Length ?? 0, out bytesReturned, IntPtr.Zero);

    /// <summary>
    /// Sends <paramref name="ioControlCode"/> into a new output buffer of
    /// <paramref name="outputSize"/> bytes.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <param name="ioControlCode">IOCTL/FSCTL code.</param>
    /// <param name="input">Input buffer, or <see langword="null"/> for none.</param>
    /// <param name="outputSize">Size of the output buffer to allocate.</param>
    /// <param name="output">The whole output buffer (its length is <paramref name="outputSize"/>).</param>
    /// <param name="bytesReturned">Bytes the driver reported.</param>
    /// <returns><see langword="true"/> when DeviceIoControl succeeded.</returns>
    public static bool TryDeviceIoControl(SafeFileHandle handle, uint ioControlCode, byte[]? input, int outputSize, out byte[] output, out int bytesReturned)
    {
        output = new byte[outputSize];
        return TryDeviceIoControl(handle, ioControlCode, input, output, out bytesReturned);
    }

    /// <summary>
    /// Sends an input-less <paramref name="ioControlCode"/> whose output is one
    /// <typeparamref name="T"/> structure.
    /// </summary>
    /// <typeparam name="T">Blittable output structure (e.g. <see cref="STORAGE_DEVICE_NUMBER"/>).</typeparam>
    /// <param name="handle">Open device handle.</param>
    /// <param name="ioControlCode">IOCTL code.</param>
    /// <param name="output">The returned structure; <see langword="default"/> on failure.</param>
    /// <returns><see langword="true"/> when DeviceIoControl succeeded.</returns>
    public static bool TryDeviceIoControl<T>(SafeFileHandle handle, uint ioControlCode, out T output)
        where T : unmanaged
    {
        output = default;
        int returned = 0;
        return TryDeviceIoControl(handle, ioControlCode, ref output, ref returned);
    }

    /// <summary>
    /// Sends an input-less <paramref name="ioControlCode"/> whose output is written into
    /// <paramref name="output"/>; <paramref name="output"/> is left unchanged on failure.
    /// </summary>
    /// <typeparam name="T">Blittable output structure (e.g. <see cref="STORAGE_DEVICE_NUMBER"/>).</typeparam>
    /// <param name="handle">Open device handle.</param>
    /// <param name="ioControlCode">IOCTL code.</param>
    /// <param name="output">The structure the driver fills.</param>
    /// <param name="bytesReturned">Bytes the driver reported.</param>
    /// <returns><see langword="true"/> when DeviceIoControl succeeded.</returns>
    public static bool TryDeviceIoControl<T>(SafeFileHandle handle, uint ioControlCode, ref T output, ref int bytesReturned)
        where T : unmanaged
    {
        byte[] buffer = new byte[Marshal.SizeOf<T>()];
        bool ok = TryDeviceIoControl(handle, ioControlCode, null, buffer, out bytesReturned);
        if (ok)
        {
            output = MemoryMarshal.Read<T>(buffer);
        }

        return ok;
    }

    /// <summary>
    /// Sends <paramref name="ioControlCode"/> with <paramref name="buffer"/> as both input and
    /// output, so the driver's reply (status, sense, data) lands in the same bytes — the form
    /// SCSI pass-through requests take.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <param name="ioControlCode">IOCTL code.</param>
    /// <param name="buffer">Request buffer, rewritten by the driver.</param>
    /// <param name="bytesReturned">Bytes the driver reported.</param>
    /// <returns><see langword="true"/> when DeviceIoControl succeeded.</returns>
    public static bool TryDeviceIoControlInPlace(SafeFileHandle handle, uint ioControlCode, byte[] buffer, out int bytesReturned)
        => DeviceIoControl(handle, ioControlCode, buffer, buffer.Length, buffer, buffer.Length, out bytesReturned, IntPtr.Zero);

    /// <summary>Reads the firmware type of the running system (<c>GetFirmwareType</c>, Windows 8+).</summary>
    /// <param name="firmwareType">The firmware type; <see cref="FIRMWARE_TYPE.FirmwareTypeUnknown"/> on failure.</param>
    /// <returns><see langword="true"/> when the query succeeded.</returns>
    public static bool TryGetFirmwareType(out FIRMWARE_TYPE firmwareType)
    {
        try
        {
            if (GetFirmwareType(out firmwareType))
            {
                return true;
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Windows 7 and older have no GetFirmwareType.
        }

        firmwareType = FIRMWARE_TYPE.FirmwareTypeUnknown;
        return false;
    }

    /// <summary>
    /// Reads the cumulative idle, kernel and user times (<c>GetSystemTimes</c>, 100 ns units).
    /// Kernel time includes idle time.
    /// </summary>
    /// <returns><see langword="true"/> when the call succeeded.</returns>
    public static bool TryGetSystemTimes(out long idleTime, out long kernelTime, out long userTime)
        => GetSystemTimes(out idleTime, out kernelTime, out userTime);

    /// <summary>
    /// Reads a whole firmware table through <c>GetSystemFirmwareTable</c>. For
    /// <c>"RSMB"</c> this is the RawSMBIOSData image: an 8-byte header followed by the SMBIOS
    /// structures.
    /// </summary>
    /// <param name="provider">Four-character provider signature, e.g. <c>"RSMB"</c>, <c>"ACPI"</c>, <c>"FIRM"</c>.</param>
    /// <returns>The table bytes, or <see langword="null"/> when the firmware returns none.</returns>
    public static byte[]? GetRawFirmwareTable(string provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (provider.Length != 4)
        {
            throw new ArgumentException("A firmware table provider signature has four characters.", nameof(provider));
        }

        // GetSystemFirmwareTable takes the signature as a DWORD whose most significant byte is the
        // first character ('RSMB' = 0x52534D42).
        uint signature = ((uint)provider[0] << 24) | ((uint)provider[1] << 16) | ((uint)provider[2] << 8) | provider[3];
        // RSMB has a single table, id 0.
        uint size = GetSystemFirmwareTable(signature, 0, null, 0);
        if (size == 0)
        {
            return null;
        }

        byte[] buffer = new byte[size];
        uint written = GetSystemFirmwareTable(signature, 0, buffer, size);
        if (written == 0 || written > size)
        {
            return null;
        }

        return written == size ? buffer : buffer[..(int)written];
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        byte[]? lpInBuffer,
        int nInBufferSize,
        byte[]? lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFirmwareType(out FIRMWARE_TYPE firmwareType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableId,
        byte[]? pFirmwareTableBuffer,
        uint bufferSize);
}
