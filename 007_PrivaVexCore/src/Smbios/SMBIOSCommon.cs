using PrivaVex.Core.Native;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// Motherboard facts from the Baseboard Information (Type 2) table.
    /// </summary>
    public sealed class BaseboardInfo
    {
        /// <summary>
        /// Each string is empty when the structure is too short to hold its index byte or the index
        /// points past the string set.
        /// </summary>
        public string Manufacturer { get; init; } = string.Empty;
        public string Product { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string AssetTag { get; init; } = string.Empty;
    }

    /// <summary>Aggregated SMBIOS inventory.</summary>
    public sealed class SmbiosInfo
    {
        public BiosInfo Bios { get; init; } = new BiosInfo();
        public SystemInfo System { get; init; } = new SystemInfo();
        public BaseboardInfo Baseboard { get; init; } = new BaseboardInfo();
        public ChassisInfo Chassis { get; init; } = new ChassisInfo();
        public IReadOnlyList<SystemSlot> Slots { get; init; } = Array.Empty<SystemSlot>();
        public IReadOnlyList<MemoryDevice> MemoryDevices { get; init; } = Array.Empty<MemoryDevice>();
        /// <summary>
        /// Null when neither a Type 16 nor a Type 19 structure was read. The other members always
        /// have a value, even for an empty result.
        /// </summary>
        public PhysicalMemoryArray MemoryArray { get; init; }
    }

    /// <summary>
    /// SMBIOS parser. It works on raw table bytes, so the live table from
    /// <see cref="SmbiosParser.Fetch"/> and a saved image go through the same
    /// code.
    /// </summary>
    public static class SmbiosParser
    {
        public const byte TypeBios = 0;
        public const byte TypeSystem = 1;
        public const byte TypeBaseboard = 2;
        public const byte TypeChassis = 3;
        public const byte TypeSystemSlot = 9;
        public const byte TypePhysicalMemoryArray = 16;
        public const byte TypeMemoryDevice = 17;
        public const byte TypeMemoryArrayMappedAddress = 19;
        public const byte TypeEndOfTable = 127;

        // No machine ships more than a few dozen structures. The cap is a guard
        // against a corrupt table walking the parser off the end of the buffer.
        private const int MaximumStructures = 512;

        /// <summary>
        /// Parses a raw SMBIOS table image. A missing or too short image yields
        /// an empty result, and a malformed table keeps whatever was read
        /// before the fault.
        /// </summary>
        public static SmbiosInfo Parse(byte[] raw)
        {
            BiosInfo bios = new BiosInfo();
            SystemInfo system = new SystemInfo();
            BaseboardInfo baseboard = new BaseboardInfo();
            ChassisInfo chassis = new ChassisInfo();
            List<SystemSlot> slots = new List<SystemSlot>();
            List<MemoryDevice> devices = new List<MemoryDevice>();
            PhysicalMemoryArray memoryArray = null;
            PhysicalMemoryArray memoryArrayMappedAddress = null;

            // Four bytes is the smallest structure header: type, length and a handle word.
            if (raw == null || raw.Length < 4)
            {
                return new SmbiosInfo();
            }

            try
            {
                // Offset 0, offset 8 or past an anchor, depending on how the image was captured.
                int cursor = ResolveTableStart(raw);
                // The loop needs a full four byte header before it reads type and length.
                while (cursor + 4 <= raw.Length)
                {
                    byte type = raw[cursor];
                    byte length = raw[cursor + 1];

                    // A length under 4 cannot hold the header, and one running past the buffer
                    // would read outside it. Both stop the walk, but what was already parsed is
                    // kept.
                    if (type == TypeEndOfTable || length < 4 || cursor + length > raw.Length)
                    {
                        break;
                    }

                    int stringsStart = cursor + length;
                    // Computed before the switch so the string area is bounded for every type,
                    // including ones that are skipped.
                    int next = FindStringSetEnd(raw, stringsStart);

                    switch (type)
                    {
                        case TypeBios:
                            // Single-instance types are overwritten, so the last structure of each
                            // type wins.
                            bios = ParseBios(raw, cursor, length, stringsStart);
                            break;
                        case TypeSystem:
                            system = ParseSystem(raw, cursor, length, stringsStart);
                            break;
                        case TypeBaseboard:
                            baseboard = ParseBaseboard(raw, cursor, length, stringsStart);
                            break;
                        case TypeChassis:
                            chassis = ParseChassis(raw, cursor, length, stringsStart);
                            break;
                        case TypeSystemSlot:
                            slots.Add(ParseSystemSlot(raw, cursor, length, stringsStart));
                            break;
                        case TypePhysicalMemoryArray:
                            // A later Type 16 replaces an earlier one.
                            memoryArray = ParsePhysicalMemoryArray(raw, cursor, length);
                            break;
                        case TypeMemoryArrayMappedAddress:
                            // Only the first Type 19 is kept.
                            if (memoryArrayMappedAddress == null)
                            {
                                memoryArrayMappedAddress = ParsePhysicalMemoryArray(raw, cursor, length);
                            }
                            break;
                        case TypeMemoryDevice:
                            devices.Add(ParseMemoryDevice(raw, cursor, length, stringsStart));
                            break;
                    }

                    // The walk must move forward on every step, or it would never end.
                    if (next <= cursor)
                    {
                        break;
                    }

                    cursor = next;
                }
            }

            // A malformed table is a decoding problem, not a crash.
            catch (Exception ex)
            when (ex is IndexOutOfRangeException
               || ex is ArgumentException
               || ex is OverflowException)
            {
            }

            // Reached after a clean end, an early break or a caught decoding fault alike, so
            // partial tables still return their fields.
            return new SmbiosInfo
            {
                Bios = bios,
                System = system,
                Baseboard = baseboard,
                Chassis = chassis,
                Slots = slots,
                MemoryDevices = devices,
                MemoryArray = memoryArray ?? memoryArrayMappedAddress,
            };
        }

        /// <summary>
        /// Parses a raw SMBIOS table image, reporting whether there was an
        /// image at all. <see cref="Parse"/> collapses a missing image to an
        /// empty result; this lets a caller tell the two apart.
        /// </summary>
        public static bool TryParse(byte[] raw, out SmbiosInfo info)
        {
            // A one to three byte image still returns true here, although Parse turns it into an
            // empty result.
            if (raw == null || raw.Length == 0)
            {
                info = new SmbiosInfo();
                return false;
            }

            info = Parse(raw);
            return true;
        }

        /// <summary>
        /// Pulls the table from firmware and parses it. Returns null when
        /// the firmware yields no bytes, which callers read as "no SMBIOS data"
        /// rather than an empty machine.
        /// </summary>
        public static SmbiosInfo Fetch()
        {
            // RSMB is the Windows provider signature for the raw SMBIOS table.
            byte[] raw = NativeMethods.GetRawFirmwareTable("RSMB");

            // A non-null but short image still parses, to an empty result rather than null.
            return raw == null ? null : Parse(raw);
        }

        /// <summary>
        /// Pulls the table from firmware and parses it, reporting whether the
        /// firmware returned one at all, so a failed query reads as unknown
        /// rather than as an empty machine.
        /// </summary>
        public static bool TryFetch(out SmbiosInfo info)
        {
            byte[] raw = NativeMethods.GetRawFirmwareTable("RSMB");
            if (raw == null)
            {
                // The out value is never null, even on failure.
                info = new SmbiosInfo();
                return false;
            }

            info = Parse(raw);
            return true;
        }

        /// <summary>
        /// A raw SMBIOS image carries no entry point structure, so the table
        /// starts immediately; an image taken out of a Linux sysfs tree leads
        /// with an _SM3_ or _SM_ anchor instead. Both layouts are handled,
        /// because the same parser may be run against a saved image.
        /// </summary>
        private static int ResolveTableStart(byte[] raw)
        {
            // The Windows raw SMBIOS header is eight bytes long and ends with
            // the table length; when that length matches the rest of the image,
            // the tables start right after the header.
            if (raw.Length >= 8)
            {
                // For example, a 264 byte image whose header reads 256 starts its tables at offset
                // 8.
                uint tableBytes = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4, 4));
                if (tableBytes == (uint)(raw.Length - 8))
                {
                    return 8;
                }
            }

            if (StartsWithAscii(raw, "_SM3_"))
            {
                // Byte 6 of the _SM3_ entry point is its length. Values outside 18h to 40h fall
                // back to 18h.
                int headerLength = raw.Length >= 7 ? raw[6] : 0;
                return (headerLength >= 0x18 && headerLength <= 0x40) ? headerLength : 0x18;
            }

            if (StartsWithAscii(raw, "_SM_"))
            {
                // Byte 5 of the _SM_ entry point is its length. Values outside 08h to 40h fall
                // back to 1Fh.
                int headerLength = raw.Length >= 6 ? raw[5] : 0;
                return (headerLength >= 0x08 && headerLength <= 0x40) ? headerLength : 0x1F;
            }

            // Accept the eight byte header only once the offset-0 walk stops
            // adding up and offset 8 validates as a chain, so a truncated table
            // still degrades field by field instead of discarding every
            // structure it did manage to read.
            if (raw.Length > 8 && !ValidateChain(raw, 0) && ValidateChain(raw, 8))
            {
                return 8;
            }

            // With no header recognized, the image is taken as starting directly with a structure.
            return 0;
        }

        private static bool StartsWithAscii(byte[] raw, string text)
        {
            if (raw.Length < text.Length)
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                if (raw[i] != (byte)text[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks a candidate chain and reports whether it reads as a table:
        /// an end-of-table marker reached after at least two structures.
        /// </summary>
        private static bool ValidateChain(byte[] raw, int start)
        {
            int cursor = start;
            int walked = 0;

            while (cursor + 4 <= raw.Length && walked < MaximumStructures)
            {
                byte type = raw[cursor];
                byte length = raw[cursor + 1];

                if (type == TypeEndOfTable)
                {
                    // A marker hit after fewer than two structures is not enough to accept the
                    // offset.
                    return walked >= 2;
                }

                if (length < 4 || cursor + length > raw.Length)
                {
                    return false;
                }

                int next = FindStringSetEnd(raw, cursor + length);
                if (next <= cursor)
                {
                    return false;
                }

                cursor = next;
                walked++;
            }

            // Running out of bytes or hitting the structure cap without a marker rejects the
            // chain.
            return false;
        }

        /// <summary>
        /// Locates the end of the unformatted string area: the index just past
        /// the two zero bytes that close the set, or the buffer length when
        /// they are missing.
        /// </summary>
        private static int FindStringSetEnd(byte[] raw, int start)
        {
            int offset = start;

            while (offset < raw.Length)
            {
                // Single zero bytes end individual strings. Only a double zero ends the set.
                if (raw[offset] != 0)
                {
                    offset++;
                    continue;
                }

                if (offset + 1 < raw.Length && raw[offset + 1] == 0)
                {
                    // For example, "A\0B\0\0" returns start + 5, and a structure with no strings
                    // ("\0\0") returns start + 2.
                    return offset + 2;
                }

                offset++;
            }

            // Without a terminator the rest of the buffer counts as string area, so the caller's
            // walk ends.
            return raw.Length;
        }

        /// <summary>
        /// Returns the string at the given 1-based index, empty when the index
        /// is zero or past the end of the set.
        /// </summary>
        private static string GetString(byte[] raw, int stringsStart, byte index)
        {
            if (index == 0 || stringsStart >= raw.Length)
            {
                return string.Empty;
            }

            int current = 1;
            int offset = stringsStart;

            // An empty string, meaning the second zero of the terminator, ends the search.
            while (offset < raw.Length && raw[offset] != 0)
            {
                int end = offset;
                while (end < raw.Length && raw[end] != 0)
                {
                    end++;
                }

                // For example, index 2 in "A\0B\0\0" yields "B". An index beyond the last string
                // falls out of the loop and yields empty.
                if (current == index)
                {
                    return Decode(raw, offset, end - offset);
                }

                current++;
                offset = end + 1;
            }

            return string.Empty;
        }

        /// <summary>
        /// A SMBIOS string with its padding removed, decoded as Latin-1.
        /// </summary>
        private static string Decode(byte[] raw, int start, int length)
        {
            // Latin-1 maps every byte to exactly one character, so any byte sequence decodes
            // without error.
            return length <= 0
                ? string.Empty
                : Encoding.Latin1.GetString(raw, start, length).TrimEnd(' ', '\0');
        }

        /// <summary>
        /// A byte field, or null when the structure is short enough that the
        /// field is not part of it. Older tables predate most of the 2.7-era
        /// additions and the pointer must stop where they do.
        /// </summary>
        private static byte? ReadByte(byte[] raw, int offset, int length, int field)
        {
            // The field must lie inside the formatted length, not merely inside the buffer. A
            // structure of length 19h has no byte at 19h.
            return field < 0 || field >= length ? (byte?)null : raw[offset + field];
        }

        private static ushort? ReadWord(byte[] raw, int offset, int length, int field)
        {
            // A word at 20h needs a length of at least 22h.
            return field < 0 || field + 2 > length ? (ushort?)null : BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(offset + field, 2));
        }

        private static uint? ReadDword(byte[] raw, int offset, int length, int field)
        {
            return field < 0 || field + 4 > length ? (uint?)null : BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(offset + field, 4));
        }

        private static ulong? ReadQword(byte[] raw, int offset, int length, int field)
        {
            return field < 0 || field + 8 > length ? (ulong?)null : BinaryPrimitives.ReadUInt64LittleEndian(raw.AsSpan(offset + field, 8));
        }

        private static string ReadString(byte[] raw, int stringsStart, int offset, int length, int field)
        {
            byte? index = ReadByte(raw, offset, length, field);

            // A missing index byte becomes 0, which GetString turns into an empty string.
            return GetString(raw, stringsStart, index ?? 0);
        }

        private static BiosInfo ParseBios(byte[] raw, int offset, int length, int stringsStart)
        {
            return new BiosInfo
            {
                Vendor = ReadString(raw, stringsStart, offset, length, 0x04),
                Version = ReadString(raw, stringsStart, offset, length, 0x05),
                ReleaseDate = ReadString(raw, stringsStart, offset, length, 0x08),
                SmbiosMajorMinor = FormatVersion(ReadByte(raw, offset, length, 0x14), ReadByte(raw, offset, length, 0x15)),
            };
        }

        private static SystemInfo ParseSystem(byte[] raw, int offset, int length, int stringsStart)
        {
            return new SystemInfo
            {
                Manufacturer = ReadString(raw, stringsStart, offset, length, 0x04),
                ProductName = ReadString(raw, stringsStart, offset, length, 0x05),
                SerialNumber = ReadString(raw, stringsStart, offset, length, 0x07),
                Uuid = ReadUuid(raw, offset, length),
                SkuNumber = ReadString(raw, stringsStart, offset, length, 0x19),
            };
        }

        private static BaseboardInfo ParseBaseboard(byte[] raw, int offset, int length, int stringsStart)
        {
            return new BaseboardInfo
            {
                Manufacturer = ReadString(raw, stringsStart, offset, length, 0x04),
                Product = ReadString(raw, stringsStart, offset, length, 0x05),
                Version = ReadString(raw, stringsStart, offset, length, 0x06),
                SerialNumber = ReadString(raw, stringsStart, offset, length, 0x07),
                AssetTag = ReadString(raw, stringsStart, offset, length, 0x08),
            };
        }

        private static ChassisInfo ParseChassis(byte[] raw, int offset, int length, int stringsStart)
        {
            return new ChassisInfo
            {
                Manufacturer = ReadString(raw, stringsStart, offset, length, 0x04),
                Type = ReadByte(raw, offset, length, 0x05) ?? 0,
                SerialNumber = ReadString(raw, stringsStart, offset, length, 0x07),
            };
        }

        private static SystemSlot ParseSystemSlot(byte[] raw, int offset, int length, int stringsStart)
        {
            return new SystemSlot
            {
                SlotDesignation = ReadString(raw, stringsStart, offset, length, 0x04),
                SlotType = ReadByte(raw, offset, length, 0x05) ?? 0,
                BusWidth = ReadByte(raw, offset, length, 0x06),
                CurrentUsage = ToSlotUsage(ReadByte(raw, offset, length, 0x07) ?? 0),
            };
        }

        private static MemoryDevice ParseMemoryDevice(byte[] raw, int offset, int length, int stringsStart)
        {
            return new MemoryDevice
            {
                SizeMb = ToSizeMb(ReadWord(raw, offset, length, 0x0C), ReadDword(raw, offset, length, 0x1C)),
                SpeedMts = ReadWord(raw, offset, length, 0x15) ?? 0,
                ConfiguredSpeedMts = ReadWord(raw, offset, length, 0x20) ?? 0,
                FormFactor = ToFormFactor(ReadByte(raw, offset, length, 0x0E) ?? 0),
                DeviceLocator = ReadString(raw, stringsStart, offset, length, 0x10),
                BankLocator = ReadString(raw, stringsStart, offset, length, 0x11),
                Manufacturer = ReadString(raw, stringsStart, offset, length, 0x17),
                PartNumber = ReadString(raw, stringsStart, offset, length, 0x1A),
            };
        }

        private static PhysicalMemoryArray ParsePhysicalMemoryArray(byte[] raw, int offset, int length)
        {
            // A missing field is treated like the 80000000h marker, so the extended field is still
            // tried.
            uint capacity = ReadDword(raw, offset, length, 0x07) ?? 0x80000000u;
            if (capacity == 0x80000000u)
            {
                // When the 32-bit field reads 80000000h the extended field
                // at 0Fh holds the capacity, in bytes.
                ulong? extended = ReadQword(raw, offset, length, 0x0F);
                if (extended.HasValue && extended.Value > 0UL)
                {
                    // For example, 400000000h bytes (16 GiB) gives 16777216 KiB.
                    ulong kb = extended.Value / 1024UL;
                    // A result that does not fit in 32 bits leaves the 80000000h marker, which
                    // reads as unknown capacity.
                    if (kb <= uint.MaxValue)
                    {
                        capacity = (uint)kb;
                    }
                }
            }

            return new PhysicalMemoryArray
            {
                MaxCapacityKb = capacity,
                MemoryDeviceCount = ReadWord(raw, offset, length, 0x0D) ?? 0,
                MemoryErrorCorrection = ReadByte(raw, offset, length, 0x06) ?? 0,
            };
        }

        /// <summary>
        /// SMBIOS fields that are not applicable or not yet determined read
        /// 0xFF for every byte; such a version is no version, never "255.255".
        /// </summary>
        private static string FormatVersion(byte? major, byte? minor)
        {
            if (!major.HasValue || !minor.HasValue || major.Value == 0xFF || minor.Value == 0xFF)
            {
                return string.Empty;
            }

            // Invariant formatting keeps the output as "3.4" under every culture.
            return major.Value.ToString(CultureInfo.InvariantCulture)
                 + "."
                 + minor.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Table 9, offset 07h. Defined codes map to their usage; an
        /// unrecognized code reads as not specified.
        /// </summary>
        private static SlotUsage ToSlotUsage(byte code)
        {
            switch (code)
            {
                case 0x01: return SlotUsage.Other;
                case 0x02: return SlotUsage.Unknown;
                case 0x03: return SlotUsage.Available;
                case 0x04: return SlotUsage.InUse;
                case 0x05: return SlotUsage.Unavailable;
                default: return SlotUsage.NotSpecified;
            }
        }

        private static MemoryFormFactor ToFormFactor(byte code)
        {
            // Codes 01h to 10h are cast straight to the enum. Zero and anything above become
            // NotSpecified.
            return code >= 0x01 && code <= 0x10 ? (MemoryFormFactor)code : MemoryFormFactor.NotSpecified;
        }

        /// <summary>
        /// Table 17, offset 0Ch. The word decodes itself: 0 is not installed,
        /// FFFFh is unknown, 7FFFh defers to the extended field, and bit 15
        /// selects the unit (1 MiB when clear, 1 KiB when set).
        /// </summary>
        private static int? ToSizeMb(ushort? sizeWord, uint? extendedSize)
        {
            if (!sizeWord.HasValue)
            {
                return null;
            }

            ushort size = sizeWord.Value;
            if (size == 0xFFFF)
            {
                return null;
            }

            if (size == 0x7FFF)
            {
                if (!extendedSize.HasValue)
                {
                    return null;
                }

                // Bit 31 is masked off and the rest is MiB. For example, 00008000h gives 32768
                // MiB. Zero reads as unknown, not as empty.
                uint value = extendedSize.Value & 0x7FFFFFFF;
                return value == 0 ? (int?)null : (int?)value;
            }

            int magnitude = size & 0x7FFF;
            if (magnitude == 0)
            {
                return 0;
            }

            // For example, 2000h gives 8192 MiB and 8200h gives 512 KiB, which truncates to 0. Any
            // KiB size under 1 MiB therefore reads like an empty socket.
            return (size & 0x8000) != 0 ? magnitude / 1024 : magnitude;
        }

        /// <summary>
        /// Table 1, offset 08h: sixteen raw bytes in the order they appear in
        /// the structure. A placeholder is all-zeros or all-ones and reads as
        /// no UUID; anything else is decoded by the constructor.
        /// </summary>
        private static Guid? ReadUuid(byte[] raw, int offset, int length)
        {
            // The sixteen UUID bytes run from 08h to 17h, so the structure must be at least 18h
            // long.
            if (0x18 > length)
            {
                return null;
            }

            var guid = new byte[16];
            bool allZero = true, allOnes = true;
            for (int i = 0; i < 16; i++)
            {
                byte b = raw[offset + 0x08 + i];
                guid[i] = b;
                if (b != 0x00) allZero = false;
                if (b != 0xFF) allOnes = false;
            }

            // Guid(byte[]) reads the first three groups little-endian, which matches the SMBIOS
            // byte order for the UUID.
            return allZero || allOnes ? (Guid?)null : new Guid(guid);
        }
    }
}
