/*
 * Builds SMBIOS images byte by byte and feeds them to SmbiosParser.Parse. Structure lays out one
 * structure, a formatted area followed by its string set. Slot and MemoryDevice fill in the fields
 * the parser reads, and WindowsImage puts the eight-byte header in front of the concatenated
 * structures. The tests cover each structure kind, the capacity and size markers, and a buffer
 * that ends inside a structure.
 */
using System.Buffers.Binary;
using System.Text;
using PrivaVex.Core.Smbios;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class SmbiosParserTests
{
    [Fact]
    public void Parse_WindowsImage_ReadsEveryStructureKind()
    {
        // String fields hold 1-based indexes into the structure's own string set, so s[0x04] = 1
        // picks the first string passed after the fill action.
        byte[] raw = WindowsImage(
            Structure(SmbiosParser.TypeBios, 0x18, s => { s[0x04] = 1; s[0x05] = 2; s[0x08] = 3; s[0x14] = 3; s[0x15] = 4; },
                "Contoso", "F.21", "01/02/2024"),
            Structure(SmbiosParser.TypeSystem, 0x1B, s =>
            {
                // Manufacturer, product, serial and SKU are strings 1 to 4, and the UUID fills the
                // 16 bytes from 0x08.
                s[0x04] = 1; s[0x05] = 2; s[0x07] = 3; s[0x19] = 4;
                for (int i = 0; i < 16; i++) s[0x08 + i] = (byte)(i + 1);
            }, "Fabrikam", "Model 7", "SN123", "SKU9"),
            Slot("PCIEX16_1", usage: 0x03),
            Slot("M2_1", usage: 0x04),
            Structure(SmbiosParser.TypePhysicalMemoryArray, 0x17, s =>
            {
                s[0x06] = 0x06;
                BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(0x07), 0x00800000); // 8 GiB in KiB
                BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(0x0B), 0xFFFE);     // error information handle
                BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(0x0D), 4);          // number of devices
            }),
            MemoryDevice(sizeWord: 0x2000, extended: 0, formFactor: 0x0D, "DIMM A", "BANK 0", "Kingston", "KF432"),
            MemoryDevice(sizeWord: 0, extended: 0, formFactor: 0x0D, "DIMM B", "BANK 1", "", ""),
            Structure(SmbiosParser.TypeEndOfTable, 4, _ => { }));

        SmbiosInfo info = SmbiosParser.Parse(raw);

        // "3.4" matches both the header bytes WindowsImage writes and the 3 and 4 placed at 0x14
        // and 0x15, so this check holds whichever of the two the parser reads.
        Assert.Equal(("Contoso", "F.21", "01/02/2024", "3.4"),
            (info.Bios.Vendor, info.Bios.Version, info.Bios.ReleaseDate, info.Bios.SmbiosMajorMinor));
        Assert.Equal(("Fabrikam", "Model 7", "SN123", "SKU9"),
            (info.System.Manufacturer, info.System.ProductName, info.System.SerialNumber, info.System.SkuNumber));
        // The UUID bytes 1 to 16 are expected in the order the Guid(byte[]) constructor reads
        // them.
        Assert.Equal(new Guid(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()), info.System.Uuid);
        // The usage byte 0x03 counts as free and 0x04 as InUse.
        Assert.Equal([("PCIEX16_1", true), ("M2_1", false)], info.Slots.Select(s => (s.SlotDesignation, s.IsFree)));
        Assert.Equal(SlotUsage.InUse, info.Slots[1].CurrentUsage);
        Assert.NotNull(info.MemoryArray);
        Assert.Equal(4, info.MemoryArray.MemoryDeviceCount);
        Assert.True(info.MemoryArray.IsMemoryDeviceCountKnown);
        Assert.Equal(0x00800000u, info.MemoryArray.MaxCapacityKb);
        // A size word of 0x2000 gives 8192 MiB. A size word of 0 gives 0 rather than null. The
        // empty part number, written as a space, comes back empty after trimming.
        Assert.Equal([(8192, "DIMM A", "KF432"), (0, "DIMM B", "")],
            info.MemoryDevices.Select(d => (d.SizeMb ?? -1, d.DeviceLocator, d.PartNumber)));
        Assert.Equal(MemoryFormFactor.Sodimm, info.MemoryDevices[0].FormFactor);
        Assert.Equal((3200, 2933), (info.MemoryDevices[0].SpeedMts, info.MemoryDevices[0].ConfiguredSpeedMts));
    }

    [Fact]
    public void Parse_MaxCapacityMarker_UsesTheExtendedByteCount()
    {
        byte[] raw = WindowsImage(
            Structure(SmbiosParser.TypePhysicalMemoryArray, 0x17, s =>
            {
                // The value 0x80000000 in the 32-bit field sends the parser to the 64-bit byte
                // count at 0x0F: 0x400000000 bytes / 1024 = 16777216 KiB.
                BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(0x07), 0x80000000);
                BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(0x0F), 0x400000000UL); // 16 GiB in bytes
            }),
            Structure(SmbiosParser.TypeEndOfTable, 4, _ => { }));

        Assert.Equal(16777216u, SmbiosParser.Parse(raw).MemoryArray?.MaxCapacityKb);
    }

    [Theory]
    [InlineData(0x7FFF, 0x00008000u, 32768)] // size in the extended field
    [InlineData(0x8200, 0u, 0)]              // KiB unit: 512 KiB truncates to 0 MiB
    [InlineData(0xFFFF, 0u, null)]           // unknown
    public void Parse_MemoryDeviceSizeWord_DecodesItsUnitAndMarkers(int sizeWord, uint extended, int? expectedMb)
    {
        // 0x7FFF defers to the 32-bit extended field, and 0x8000 there is 32768 MiB. With bit 15
        // set, the low bits count KiB, so 0x8200 means 0x200 = 512 KiB, which divides down to 0
        // MiB. 0xFFFF yields null.
        byte[] raw = WindowsImage(
            MemoryDevice((ushort)sizeWord, extended, formFactor: 0x09, "DIMM", "", "", ""),
            Structure(SmbiosParser.TypeEndOfTable, 4, _ => { }));

        Assert.Equal(expectedMb, Assert.Single(SmbiosParser.Parse(raw).MemoryDevices).SizeMb);
    }

    [Fact]
    public void Parse_StructureRunningPastTheBuffer_KeepsWhatWasReadBefore()
    {
        // The BIOS structure is complete, but only the first 8 of the slot's 17 formatted bytes
        // follow, so the slot runs past the end of the buffer.
        byte[] bios = Structure(SmbiosParser.TypeBios, 0x18, s => s[0x04] = 1, "Contoso");
        byte[] slot = Slot("PCIEX1_1", usage: 0x03);
        // This buffer has no eight-byte WindowsImage header in front of the structures.
        byte[] raw = bios.Concat(slot.Take(8)).ToArray();

        SmbiosInfo info = SmbiosParser.Parse(raw);

        // The BIOS fields read before the cut are kept, and nothing from the cut structure or
        // beyond it is reported.
        Assert.Equal("Contoso", info.Bios.Vendor);
        Assert.Empty(info.Slots);
        Assert.Null(info.MemoryArray);
    }

    /// <summary>
    /// The designation is string 1 and the usage byte goes at 0x07. The other formatted bytes are
    /// the same for every slot.
    /// </summary>
    private static byte[] Slot(string designation, byte usage) =>
        Structure(SmbiosParser.TypeSystemSlot, 0x11, s => { s[0x04] = 1; s[0x05] = 0xA5; s[0x06] = 0x0D; s[0x07] = usage; }, designation);

    /// <summary>
    /// The size word at 0x0C, the speed at 0x15, the extended size at 0x1C and the configured speed
    /// at 0x20 are little-endian. Locator, bank, manufacturer and part number are strings 1 to 4,
    /// referenced from 0x10, 0x11, 0x17 and 0x1A.
    /// </summary>
    private static byte[] MemoryDevice(ushort sizeWord, uint extended, byte formFactor, string locator, string bank, string maker, string part) =>
        Structure(SmbiosParser.TypeMemoryDevice, 0x28, s =>
        {
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(0x0C), sizeWord);
            s[0x0E] = formFactor;
            s[0x10] = 1;
            s[0x11] = 2;
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(0x15), 3200);
            s[0x17] = 3;
            s[0x1A] = 4;
            BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(0x1C), extended);
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(0x20), 2933);
        }, locator, bank, maker, part);

    /// <summary>A formatted area of the given length followed by its string set.</summary>
    private static byte[] Structure(byte type, int length, Action<byte[]> fill, params string[] strings)
    {
        // The formatted area opens with the type byte and its own length, and that length tells a
        // reader where the string set begins.
        var formatted = new byte[length];
        formatted[0] = type;
        formatted[1] = (byte)length;
        fill(formatted);
        // An empty string would end the set early, so it is stored as a single space (trimmed on read).
        string set = strings.Length == 0 ? "\0" : string.Concat(strings.Select(s => (s.Length == 0 ? " " : s) + "\0"));
        // Each string is null-terminated and the set ends with one extra null, so a structure with
        // no strings ends in two nulls. Latin1 writes each character as one byte.
        return formatted.Concat(Encoding.Latin1.GetBytes(set + "\0")).ToArray();
    }

    /// <summary>The layout GetSystemFirmwareTable("RSMB") returns: an eight byte header, then the tables.</summary>
    private static byte[] WindowsImage(params byte[][] structures)
    {
        // Header bytes 1 and 2 hold the major and minor version and bytes 4 to 7 the table length.
        // Bytes 0 and 3 stay zero.
        byte[] table = structures.SelectMany(s => s).ToArray();
        var header = new byte[8];
        header[1] = 3;
        header[2] = 4;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)table.Length);
        return header.Concat(table).ToArray();
    }
}
