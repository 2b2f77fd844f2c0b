/*
 * Builds a fake storage device descriptor the way StorageDescriptorParser reads it. 32-bit
 * little-endian offsets at bytes 12, 16, 20 and 24 point to NUL-terminated ASCII strings for
 * vendor, product, revision and serial, and the bus type sits at byte 28.
 */
using System.Buffers.Binary;
using System.Text;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class StorageDescriptorParserTests
{
    [Theory]
    [InlineData(0x0Bu, STORAGE_BUS_TYPE.BusTypeSata)]
    [InlineData(0x11u, STORAGE_BUS_TYPE.BusTypeNvme)]
    [InlineData(0x99u, STORAGE_BUS_TYPE.BusTypeUnknown)]
    public void Parse_Descriptor_JoinsVendorAndProductAndReadsBus(uint bus, STORAGE_BUS_TYPE expectedBus)
    {
        byte[] buffer = new byte[128];
        int next = 40;
        foreach (var (field, text) in new[] { (12, "ATA     "), (16, "Samsung SSD 870 "), (20, "SVT01B6Q"), (24, "  S5Y1NX0R123  ") })
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(field), (uint)next);
            // The buffer starts zeroed, so skipping one byte after each string leaves its
            // terminator in place.
            next += Encoding.ASCII.GetBytes(text, buffer.AsSpan(next)) + 1;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(28), bus);

        StorageDeviceIdentity identity = StorageDescriptorParser.Parse(buffer.AsSpan(0, next));

        // Vendor and product are trimmed and joined with one space, and the serial loses spaces at
        // both ends. An unlisted bus value such as 0x99 maps to BusTypeUnknown.
        Assert.Equal(new StorageDeviceIdentity("ATA Samsung SSD 870", "S5Y1NX0R123", "SVT01B6Q", expectedBus), identity);
    }

    [Fact]
    public void Parse_ShortBufferOrAbsentStrings_GivesNulls()
    {
        byte[] noStrings = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(noStrings.AsSpan(16), 400);

        // Below 40 bytes the parser gives all-null strings and an unknown bus. A 40-byte buffer
        // whose product offset (400) lies past the end gives a null Model.
        Assert.Equal(new StorageDeviceIdentity(null!, null!, null!, STORAGE_BUS_TYPE.BusTypeUnknown), StorageDescriptorParser.Parse(new byte[39]));
        Assert.Null(StorageDescriptorParser.Parse(noStrings).Model);
    }
}
