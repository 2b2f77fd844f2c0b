using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Reads the partition layout of a source disk through
/// <c>DeviceIoControl</c> against the physical drive device
/// (<c>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX</c> and
/// <c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c>).
/// </summary>
/// <remarks>
/// <para>
/// The buffers are decoded in safe code (<see cref="BinaryPrimitives"/>
/// little-endian): the GPT GUID is read from its raw bytes, the partition
/// entries are read field by field, and the partition name is a fixed
/// UTF-16 zone.
/// </para>
/// <para>
/// Structures (offsets within the buffer):
/// <list type="bullet">
/// <item><description>
/// <c>DISK_GEOMETRY_EX</c> (<c>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX</c>):
/// <c>DISK_GEOMETRY</c> — cylinders 8B @0, MediaType 4B @8,
/// TracksPerCylinder/SectorsPerTrack/BytesPerSector 4B @12/@16/@20 — then the
/// disk size as an 8 byte integer at @24.
/// </description></item>
/// <item><description>
/// <c>DRIVE_LAYOUT_INFORMATION_EX</c> (<c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c>):
/// PartitionStyle 4B @0, PartitionCount 4B @4, then a union that for MBR
/// starts with a 4 byte signature @8 and for GPT starts with a 16 byte
/// <c>GUID</c> @8, followed by StartingUsableOffset @24 and UsableLength @32.
/// A 48 byte header is followed by the array of 144 byte
/// <c>PARTITION_INFORMATION_EX</c> entries.
/// </description></item>
/// </list>
/// </para>
/// </remarks>
public sealed partial class DiskLayoutReader
{
    /// <summary>The farthest physical drive index probed by <see cref="EnumerateDisks"/>.</summary>
    public const int MaxDisks = 32;

    /// <summary>Size of a <c>DISK_GEOMETRY_EX</c> buffer with room to spare.</summary>
    private const int GeometryBufferSize = 1024;

    /// <summary>Byte offset of the 8 byte disk size inside DISK_GEOMETRY_EX.</summary>
    private const int DiskSizeOffset = 24;

    /// <summary>Byte offset of BytesPerSector inside DISK_GEOMETRY (within the EX buffer).</summary>
    private const int SectorSizeOffset = 20;

    /// <summary>Size of the <c>DRIVE_LAYOUT_INFORMATION_EX</c> header through its union.</summary>
    private const int LayoutHeaderSize = 48;

    /// <summary>Size of the buffer used for the layout IOCTL.</summary>
    private const int LayoutBufferSize = 65_536;

    /// <summary>Size of one <c>PARTITION_INFORMATION_EX</c> entry.</summary>
    private const int PartitionEntrySize = 144;

    /// <summary>
    /// Byte offset of the style specific union inside a
    /// <c>PARTITION_INFORMATION_EX</c> entry.
    /// </summary>
    private const int GptUnionOffset = 32;

    /// <summary>Byte offset of the 36 character partition name inside a partition entry.</summary>
    private const int GptNameOffset = 72;

    /// <summary>Size of the partition name (36 UTF-16 characters).</summary>
    private const int GptNameBytes = 72;

    /// <summary>
    /// Reads the layout of the physical disk <paramref name="diskNumber"/>
    /// and maps every partition onto its volume and drive letter.
    /// </summary>
    /// <param name="diskNumber">Physical drive index (the N of <c>\\.\PhysicalDriveN</c>).</param>
    /// <returns>
    /// The disk layout; <c>null</c> if <paramref name="diskNumber"/> is
    /// negative, the disk does not exist or yields no layout.
    /// </returns>
    public DiskLayout? ReadLayout(int diskNumber)
    {
        // A negative index returns null before any device is opened.
        if (diskNumber < 0) return null;

        string path = DevicePath(diskNumber);
        using SafeFileHandle? handle = NativeMethods.OpenDevice(
            path, (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        return handle is null
            ? null
            : BuildLayout(handle, path, diskNumber, ReadAllVolumes(), TryGetSystemDiskNumber() == diskNumber);
    }

    /// <summary>
    /// Reads the layout of the partitioned device <paramref name="devicePath"/>
    /// and maps every partition onto its volume and drive letter.
    /// </summary>
    /// <param name="devicePath">Device path of the partitioned device.</param>
    /// <returns>
    /// The disk layout; <c>null</c> if the device does not exist or yields no
    /// layout.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="devicePath"/> is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="devicePath"/> is empty or white space.
    /// </exception>
    public DiskLayout? ReadLayout(string devicePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);

        using SafeFileHandle? handle = NativeMethods.OpenDevice(
            devicePath, (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        if (handle is null) return null;

        // -1 stands for an unknown disk number.
        int diskNumber = TryGetDiskNumber(handle) ?? -1;
        // The >= 0 test keeps an unknown number from ever being reported as the system disk.
        return BuildLayout(handle, devicePath, diskNumber, ReadAllVolumes(),
            diskNumber >= 0 && TryGetSystemDiskNumber() == diskNumber);
    }

    /// <summary>
    /// Enumerates the physical disks of the computer in ascending drive
    /// index order, probing up to <see cref="MaxDisks"/> drives and stopping
    /// at the first drive that cannot be opened.
    /// </summary>
    /// <returns>The layout of every disk found.</returns>
    public IReadOnlyList<DiskLayout> EnumerateDisks()
    {
        // Volumes and the system disk number are read once and shared by every probed drive.
        List<VolumeInfo> allVolumes = ReadAllVolumes();
        int? systemDiskNumber = TryGetSystemDiskNumber();
        var disks = new List<DiskLayout>();

        for (int diskNumber = 0; diskNumber < MaxDisks; diskNumber++)
        {
            string path = DevicePath(diskNumber);
            using SafeFileHandle? handle = NativeMethods.OpenDevice(
                path, (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
            // Probing stops at the first index that cannot be opened. A drive after a gap in the
            // numbering is therefore never reached.
            if (handle is null) break;

            DiskLayout? layout = BuildLayout(handle, path, diskNumber, allVolumes,
                systemDiskNumber == diskNumber);
            // A drive that opens but gives no geometry or layout is skipped, and probing goes on.
            if (layout is not null) disks.Add(layout);
        }

        return disks;
    }

    /// <summary>
    /// Reads the layout of the disk that holds the running system (the disk
    /// of the <c>%SystemRoot%</c> volume).
    /// </summary>
    /// <returns>
    /// The system disk layout; <c>null</c> if the system disk cannot be
    /// determined or read.
    /// </returns>
    public DiskLayout? ReadSystemDisk()
    {
        int? systemDiskNumber = TryGetSystemDiskNumber();
        // A system disk that cannot be determined gives null without any drive being opened.
        return systemDiskNumber is { } number ? ReadLayout(number) : null;
    }

    /// <summary>
    /// Classifies a partition for the volume map by its on disk style and
    /// type code.
    /// </summary>
    /// <param name="style">Partition style of the disk.</param>
    /// <param name="typeGuid">
    /// GPT partition type GUID; <see cref="Guid.Empty"/> for MBR disks.
    /// </param>
    /// <param name="typeByte">
    /// MBR partition type byte; <c>0</c> for GPT disks.
    /// </param>
    /// <returns>The partition classification.</returns>
    public static PartitionKind ClassifyPartition(PartitionStyle style, Guid typeGuid, byte typeByte)
    {
        switch (style)
        {
            case PartitionStyle.Gpt:
                // Only these four exact type GUIDs are recognized. Every other GPT type, including
                // dynamic disk types, is Unknown.
                if (typeGuid == PartitionTypes.Esp) return PartitionKind.Esp;
                if (typeGuid == PartitionTypes.Msr) return PartitionKind.Msr;
                if (typeGuid == PartitionTypes.Recovery) return PartitionKind.Recovery;
                if (typeGuid == PartitionTypes.BasicData) return PartitionKind.Data;
                return PartitionKind.Unknown;
            case PartitionStyle.Mbr:
                if (typeByte == PartitionTypes.MbrEsp) return PartitionKind.Esp; // EFI system partition
                if (typeByte == PartitionTypes.MbrRecovery) return PartitionKind.Recovery; // Windows recovery
                // Extended bytes are tested before the data list, so an extended container is
                // never reported as Data.
                if (PartitionTypes.IsMbrExtended(typeByte)) return PartitionKind.Extended;
                return IsMbrData(typeByte) ? PartitionKind.Data : PartitionKind.Unknown;
            default:
                return PartitionKind.Unknown;
        }
    }

    /// <summary>
    /// Reports whether a volume carries a Windows install at the system level
    /// (<c>Windows\System32\ntoskrnl.exe</c> under the root).
    /// </summary>
    /// <param name="volumeRoot">
    /// Volume root, e.g. <c>C:\</c>; <c>null</c>, empty and white space yield
    /// <c>false</c>.
    /// </param>
    /// <returns><c>true</c> if a Windows install is present.</returns>
    public static bool ContainsWindowsInstall(string? volumeRoot)
    {
        if (string.IsNullOrWhiteSpace(volumeRoot)) return false;

        // Without the trailing separator, "C:" would combine to "C:Windows\...", a path relative
        // to the current directory of drive C, not the root.
        string root = volumeRoot.EndsWith(Path.DirectorySeparatorChar)
            ? volumeRoot
            : volumeRoot + Path.DirectorySeparatorChar;
        try
        {
            return File.Exists(Path.Combine(root, "Windows", "System32", "ntoskrnl.exe"));
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException
                                       or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the device path of a physical disk.
    /// </summary>
    /// <param name="diskNumber">Physical drive index.</param>
    /// <returns>The device path, e.g. <c>\\.\PhysicalDrive0</c>.</returns>
    public static string DevicePath(int diskNumber)
        => @"\\.\PhysicalDrive" + diskNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the physical disk number of a device path (volume or physical
    /// drive) via <c>IOCTL_STORAGE_GET_DEVICE_NUMBER</c>.
    /// </summary>
    /// <param name="devicePath">
    /// Device path, e.g. <c>\\.\C:</c> or <c>\\.\PhysicalDrive0</c>;
    /// <c>null</c> or whitespace returns <c>null</c>.
    /// </param>
    /// <returns>
    /// The physical disk number; <c>null</c> if the device cannot be opened
    /// or is not a disk device (e.g. a network volume).
    /// </returns>
    public static int? TryGetDiskNumber(string? devicePath)
    {
        if (string.IsNullOrWhiteSpace(devicePath)) return null;

        using SafeFileHandle? handle = NativeMethods.OpenDevice(
            devicePath, (uint)FILE_ACCESS.FILE_READ_ATTRIBUTES,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        return handle is null ? null : TryGetDiskNumber(handle);
    }

    /// <summary>
    /// Reads the physical disk number of the disk holding
    /// <paramref name="path"/>.
    /// </summary>
    /// <param name="path">
    /// A file or directory path; <c>null</c>, empty, whitespace or a path
    /// without a volume root returns <c>null</c>.
    /// </param>
    /// <returns>
    /// The physical disk number; <c>null</c> if the disk cannot be
    /// determined.
    /// </returns>
    public static int? TryGetDiskNumberForPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        string? root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return null;

        // Trimming turns a root like "C:\" into "C:", so the path becomes the volume device \\.\C:
        // rather than its root directory.
        return TryGetDiskNumber(@"\\.\" + root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    /// <summary>
    /// Reads the physical disk number through the open handle.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <returns>
    /// The physical disk number; <c>null</c> if the handle is not a disk
    /// device.
    /// </returns>
    private static int? TryGetDiskNumber(SafeFileHandle handle)
    {
        if (!NativeMethods.TryDeviceIoControl(
                handle, IoControlCodes.GetDeviceNumber, out STORAGE_DEVICE_NUMBER info))
        {
            return null;
        }

        // The driver's unsigned number is cast to int.
        return (int)info.DeviceNumber;
    }

    /// <summary>
    /// Reports whether an MBR byte names an ordinary data partition as
    /// opposed to a system or vendor partition.
    /// </summary>
    /// <param name="typeByte">MBR partition type byte.</param>
    /// <returns><c>true</c> for an ordinary data partition type.</returns>
    private static bool IsMbrData(byte typeByte)
    {
        switch (typeByte)
        {
            case 0x01: // FAT12
            case 0x04: // FAT16 < 32 MB
            case 0x06: // FAT16
            case PartitionTypes.MbrNtfs: // NTFS / exFAT
            case 0x0B: // FAT32 CHS
            case 0x0C: // FAT32 LBA
            case 0x0E: // FAT16 LBA
            // Type 0x42 counts as Data here. Dynamic disk detection is done separately when the
            // layout is built.
            case PartitionTypes.MbrDynamic: // Windows LDM
            case 0xAF: // HFS+
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps the raw <c>PartitionStyle</c> value reported by the driver to
    /// <see cref="PartitionStyle"/>.
    /// </summary>
    /// <param name="value">Raw value from the driver.</param>
    /// <returns>The partition style (<c>Raw</c> for unknown values).</returns>
    private static PartitionStyle ToPartitionStyle(uint value) => value switch
    {
        0 => PartitionStyle.Mbr,
        1 => PartitionStyle.Gpt,
        _ => PartitionStyle.Raw
    };

    /// <summary>
    /// Assembles a <see cref="DiskLayout"/> from the open disk handle: reads
    /// the geometry and drive layout IOCTLs, decodes the partition entries
    /// and maps them onto the supplied volumes.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <param name="devicePath">Device path of the disk.</param>
    /// <param name="diskNumber">Physical drive index.</param>
    /// <param name="allVolumes">All mounted volumes of the computer.</param>
    /// <param name="isSystemDisk">Whether this is the running system's disk.</param>
    /// <returns>The layout; <c>null</c> if the geometry or layout IOCTL fails.</returns>
    private static DiskLayout? BuildLayout(
        SafeFileHandle handle,
        string devicePath,
        int diskNumber,
        IReadOnlyList<VolumeInfo> allVolumes,
        bool isSystemDisk)
    {
        (long totalBytes, uint sectorSize) = ReadGeometry(handle);
        // The (0, 0) returned on geometry failure lands here, as does a zero size, so the layout
        // IOCTL is never issued for such a disk.
        if (totalBytes <= 0) return null;

        byte[]? buffer = ReadLayoutBuffer(handle);
        if (buffer is null) return null;

        PartitionStyle style = ToPartitionStyle(
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(0, 4)));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(
            buffer.AsSpan(4, 4));

        // MBR and raw disks report 0 because they carry no usable range.
        long usableEndBytes = style == PartitionStyle.Gpt ? ReadGptUsableEnd(buffer) : 0L;

        // Volumes are matched by disk number only. When the number is -1 (unknown), only volumes
        // that carry -1 match.
        var volumes = allVolumes.Where(v => v.DiskNumber == diskNumber).ToList();
        // This is null when no volume on this disk holds Windows, so no partition is promoted.
        int? volumePartitionNumber = volumes.FirstOrDefault(v => v.ContainsWindows)?.PartitionIndex;

        List<RawEntry> raw = ParseRawEntries(buffer, count);
        // Sorting by offset makes the Index of each partition follow on disk order, not driver
        // order. Logical detection compares offsets only, so it does not depend on this order.
        raw.Sort((a, b) => a.OffsetBytes.CompareTo(b.OffsetBytes));

        List<SourcePartition> partitions = BuildPartitions(raw, volumePartitionNumber);

        return new DiskLayout
        {
            Number = diskNumber,
            DevicePath = devicePath,
            Style = style,
            SectorSize = sectorSize,
            TotalBytes = totalBytes,
            UsableEndBytes = usableEndBytes,
            Partitions = partitions,
            Volumes = volumes,
            IsSystemDisk = isSystemDisk,
            IsDynamicDisk = partitions.Any(partition => PartitionTypes.IsDynamicPartition(
                partition.Style, partition.TypeGuid, partition.TypeByte)),
        };
    }

    /// <summary>
    /// Reads the total disk size and the sector size from the geometry IOCTL.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <returns>
    /// The total size in bytes and the sector size; <c>(0, 0)</c> if the
    /// IOCTL fails.
    /// </returns>
    private static (long TotalBytes, uint SectorSize) ReadGeometry(SafeFileHandle handle)
    {
        byte[] buffer = new byte[GeometryBufferSize];
        if (!NativeMethods.TryDeviceIoControl(
                handle, IoControlCodes.GetDriveGeometryEx, null, buffer, out int returned)
            || returned < DiskSizeOffset + 8)
        {
            return (0L, 0u);
        }

        long totalBytes = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(DiskSizeOffset, 8));
        // The size check above already guarantees at least 32 bytes, so this read at @20..@24 is
        // in range.
        uint sectorSize = returned >= SectorSizeOffset + 4
            ? BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(SectorSizeOffset, 4))
            : 0u;
        return (totalBytes, sectorSize);
    }

    /// <summary>
    /// Reads the raw drive layout buffer, enlarged once if the driver asks
    /// for more space.
    /// </summary>
    /// <param name="handle">Open device handle.</param>
    /// <returns>The layout buffer; <c>null</c> if the drive layout cannot be queried.</returns>
    private static byte[]? ReadLayoutBuffer(SafeFileHandle handle)
    {
        byte[] buffer = new byte[LayoutBufferSize];
        bool succeeded = NativeMethods.TryDeviceIoControl(
            handle, IoControlCodes.GetDriveLayoutEx, null, buffer, out int returned);

        // Only a failed call that reports a larger size gets one retry with that size. If the
        // second call also fails, the disk yields no layout.
        if (!succeeded && returned > buffer.Length)
        {
            buffer = new byte[returned];
            succeeded = NativeMethods.TryDeviceIoControl(
                handle, IoControlCodes.GetDriveLayoutEx, null, buffer, out returned);
        }

        if (!succeeded)
        {
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// Reads the exclusive end of the usable area from a GPT layout buffer
    /// (<c>StartingUsableOffset</c> + <c>UsableLength</c>).
    /// </summary>
    /// <param name="buffer">The layout buffer.</param>
    /// <returns>The usable end in bytes; <c>0</c> if the buffer is too small.</returns>
    private static long ReadGptUsableEnd(byte[] buffer)
    {
        // The two 8 byte reads at @24 and @32 end at byte 40.
        if (buffer.Length < GptUnionOffset + 8) return 0L;

        long startingUsableOffset = BinaryPrimitives.ReadInt64LittleEndian(
            buffer.AsSpan(24, 8));
        long usableLength = BinaryPrimitives.ReadInt64LittleEndian(
            buffer.AsSpan(32, 8));
        // The end is exclusive. For example, a start of 17,408 bytes plus a length of
        // 1,000,000,000 gives an end of 1,000,017,408.
        return startingUsableOffset + usableLength;
    }

    /// <summary>
    /// Decodes the raw partition entries of a layout buffer.
    /// Style specific fields are left at their defaults for the other style.
    /// </summary>
    /// <param name="buffer">The layout buffer.</param>
    /// <param name="partitionCount">Partition count from the layout header.</param>
    /// <returns>The raw entries in driver order.</returns>
    private static List<RawEntry> ParseRawEntries(byte[] buffer, uint partitionCount)
    {
        // The clamp keeps every 144 byte entry inside the buffer whatever PartitionCount says.
        // With the 65,536 byte buffer, (65,536 - 48) / 144 = 454 entries at most; a count above
        // that is cut to 454.
        int maxEntries = Math.Max(0, (buffer.Length - LayoutHeaderSize) / PartitionEntrySize);
        int count = (int)Math.Min(partitionCount, (uint)maxEntries);

        var raw = new List<RawEntry>(count);
        for (int i = 0; i < count; i++)
        {
            int offset = LayoutHeaderSize + (i * PartitionEntrySize);

            PartitionStyle style = ToPartitionStyle(BinaryPrimitives.ReadUInt32LittleEndian(
                buffer.AsSpan(offset, 4)));
            long partitionOffset = BinaryPrimitives.ReadInt64LittleEndian(
                buffer.AsSpan(offset + 8, 8));
            long length = BinaryPrimitives.ReadInt64LittleEndian(
                buffer.AsSpan(offset + 16, 8));
            uint partitionNumber = BinaryPrimitives.ReadUInt32LittleEndian(
                buffer.AsSpan(offset + 24, 4));

            Guid typeGuid = Guid.Empty;
            byte typeByte = 0;
            bool bootable = false;
            string name = string.Empty;

            if (style == PartitionStyle.Gpt)
            {
                // The span constructor reads the 16 bytes in the in-memory GUID layout the driver
                // writes, so the result compares equal to the type GUID constants.
                typeGuid = new Guid(buffer.AsSpan(
                    offset + GptUnionOffset, 16));
                // The name zone @72 plus 72 bytes ends exactly at the 144 byte entry size.
                name = ReadGptName(buffer, offset + GptNameOffset);
            }
            else if (style == PartitionStyle.Mbr)
            {
                // In the MBR variant of the union, the type byte sits at @32 and the boot
                // indicator at @33.
                typeByte = buffer[offset + GptUnionOffset];
                bootable = buffer[offset + GptUnionOffset + 1] != 0;
                // An MBR layout always reports a multiple of four entries; unused slots carry
                // PARTITION_ENTRY_UNUSED (0) and are no partition.
                if (typeByte == 0) continue;
            }

            raw.Add(new RawEntry(style, partitionOffset, length, partitionNumber,
                typeGuid, typeByte, bootable, name));
        }

        return raw;
    }

    /// <summary>
    /// Builds the managed partition list from decoded raw entries
    /// (logical marking + classification).
    /// </summary>
    /// <param name="raw">Raw entries in offset order.</param>
    /// <param name="windowsPartitionNumber">
    /// Partition number of the Windows volume on this disk, or
    /// <c>null</c>.
    /// </param>
    /// <returns>The managed partition list.</returns>
    private static List<SourcePartition> BuildPartitions(List<RawEntry> raw, int? windowsPartitionNumber)
    {
        var extendedContainers = raw.Where(r =>
            r.Style == PartitionStyle.Mbr && PartitionTypes.IsMbrExtended(r.TypeByte)).ToList();

        var partitions = new List<SourcePartition>(raw.Count);
        for (int i = 0; i < raw.Count; i++)
        {
            RawEntry r = raw[i];

            bool isContainer = r.Style == PartitionStyle.Mbr
                && PartitionTypes.IsMbrExtended(r.TypeByte);
            // A partition is logical when its start lies in [start, start + length) of any MBR
            // extended entry. For example, with an extended entry at 1 GiB of length 10 GiB, an
            // entry at 2 GiB is logical and one at 11 GiB is not. Extended entries are never
            // marked logical themselves.
            bool isLogical = !isContainer
                && r.Style == PartitionStyle.Mbr
                && extendedContainers.Any(e => r.OffsetBytes >= e.OffsetBytes
                    && r.OffsetBytes < e.OffsetBytes + e.LengthBytes);

            PartitionKind kind = isContainer
                ? PartitionKind.Extended
                : ClassifyPartition(r.Style, r.TypeGuid, r.TypeByte);

            // Only a partition already classified as Data can become Windows. It must match, by
            // partition number, the PartitionIndex of the first volume on this disk that contains
            // Windows. When several volumes hold Windows, the later ones stay Data.
            if (kind == PartitionKind.Data
                && windowsPartitionNumber is { } windowsNumber
                && windowsNumber == (int)r.PartitionNumber)
            {
                kind = PartitionKind.Windows;
            }

            // Index is the position in offset order. PartitionNumber is the driver's own number,
            // and the two can differ.
            partitions.Add(new SourcePartition
            {
                Index = i,
                PartitionNumber = (int)r.PartitionNumber,
                OffsetBytes = r.OffsetBytes,
                SizeBytes = r.LengthBytes,
                Style = r.Style,
                Kind = kind,
                TypeGuid = r.TypeGuid,
                TypeByte = r.TypeByte,
                Name = r.Name,
                IsLogical = isLogical,
                IsExtendedContainer = isContainer,
                IsBootable = r.Bootable,
            });
        }

        return partitions;
    }

    /// <summary>
    /// Reads the partition name from the fixed 72 byte UTF-16 zone
    /// (36 characters).
    /// </summary>
    /// <param name="buffer">The layout buffer.</param>
    /// <param name="offset">Byte offset of the 72 byte zone.</param>
    /// <returns>
    /// The name up to the first NUL, trimmed; empty if the zone lies outside
    /// the buffer.
    /// </returns>
    private static string ReadGptName(byte[] buffer, int offset)
    {
        // A zone that would run past the buffer gives an empty name rather than a partial one.
        if (offset < 0 || offset + GptNameBytes > buffer.Length) return string.Empty;

        string chars = Encoding.Unicode.GetString(buffer, offset, GptNameBytes);
        int terminator = chars.IndexOf('\0');
        // Everything after the first NUL is padding and is dropped. For example, "Basic data
        // partition" followed by NULs becomes "Basic data partition".
        return (terminator >= 0 ? chars[..terminator] : chars).Trim();
    }

    /// <summary>
    /// Resolves the physical disk number of the disk holding the running
    /// system via the <c>%SystemRoot%</c> volume.
    /// </summary>
    /// <returns>The system disk number; <c>null</c> if it cannot be determined.</returns>
    private static int? TryGetSystemDiskNumber()
    {
        string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(windowsDirectory)) return null;

        string? root = Path.GetPathRoot(windowsDirectory);
        if (string.IsNullOrEmpty(root)) return null;

        // The same trimming applies here: a root like "C:\" becomes "C:", which forms the volume
        // device path.
        string driveLetter = root.TrimEnd('\\');
        return TryGetDiskNumber(@"\\.\" + driveLetter);
    }

    /// <summary>
    /// One decoded partition entry.
    /// </summary>
    /// <param name="Style">Partition style of the disk.</param>
    /// <param name="OffsetBytes">Starting offset in bytes.</param>
    /// <param name="LengthBytes">Size in bytes.</param>
    /// <param name="PartitionNumber">Partition number on the disk.</param>
    /// <param name="TypeGuid">GPT type GUID; <see cref="Guid.Empty"/> for MBR.</param>
    /// <param name="TypeByte">MBR type byte; 0 for GPT.</param>
    /// <param name="Bootable">MBR bootable flag; <c>false</c> for GPT.</param>
    /// <param name="Name">GPT partition name; empty for MBR.</param>
    private readonly record struct RawEntry(
        PartitionStyle Style,
        long OffsetBytes,
        long LengthBytes,
        uint PartitionNumber,
        Guid TypeGuid,
        byte TypeByte,
        bool Bootable,
        string Name);
}
