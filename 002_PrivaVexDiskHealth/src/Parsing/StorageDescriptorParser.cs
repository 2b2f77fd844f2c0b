/*
 * Turns the raw device-property buffer into a StorageDeviceIdentity. Parse reads four
 * little-endian 32-bit offsets from the fixed 40-byte header, and ReadString follows each one to a
 * NUL-terminated ASCII string later in the same buffer. Combine then merges vendor and product
 * into one display name, while the bus-type word is checked against STORAGE_BUS_TYPE.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Parses the buffer returned by <c>IOCTL_STORAGE_QUERY_PROPERTY</c> with
/// <c>StorageDeviceProperty</c>: a <c>STORAGE_DEVICE_DESCRIPTOR</c> followed by variable strings.
/// </summary>
public static class StorageDescriptorParser
{
    /// <summary>Size of the fixed portion of the descriptor.</summary>
    public const int DescriptorSize = 40;
    private const int VendorIdOffsetField = 12;
    private const int ProductIdOffsetField = 16;
    private const int ProductRevisionOffsetField = 20;
    private const int SerialNumberOffsetField = 24;
    private const int BusTypeField = 28;

    /// <summary>Parses a property buffer into identity data.</summary>
    /// <param name="buffer">Raw buffer returned by the driver.</param>
    /// <returns>Populated identity, or an empty one if the buffer is too small.</returns>
    public static StorageDeviceIdentity Parse(ReadOnlySpan<byte> buffer)
    {
        // A shorter buffer cannot hold the header fields read below, so every string stays null
        // and the bus type is unknown.
        if (buffer.Length < DescriptorSize)
        {
            return new StorageDeviceIdentity(null, null, null, STORAGE_BUS_TYPE.BusTypeUnknown);
        }
        string? vendor = ReadString(buffer, BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(VendorIdOffsetField, 4)));
        string? product = ReadString(buffer, BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(ProductIdOffsetField, 4)));
        string? revision = ReadString(buffer, BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(ProductRevisionOffsetField, 4)));
        string? serial = ReadString(buffer, BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(SerialNumberOffsetField, 4)));
        uint busValue = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(BusTypeField, 4));
        // Raw values that STORAGE_BUS_TYPE does not name become BusTypeUnknown instead of an
        // unnamed enum value.
        var busType = Enum.IsDefined(typeof(STORAGE_BUS_TYPE), (int)busValue)
            ? (STORAGE_BUS_TYPE)busValue : STORAGE_BUS_TYPE.BusTypeUnknown;
        return new StorageDeviceIdentity(Combine(vendor, product), serial, revision, busType);
    }

    private static string? ReadString(ReadOnlySpan<byte> buffer, uint offset)
    {
        // Offset zero marks an absent string, and an offset at or past the end would slice out of
        // range, so both give null.
        if (offset == 0 || offset >= (uint)buffer.Length)
        {
            return null;
        }
        ReadOnlySpan<byte> rest = buffer.Slice((int)offset);
        int end = rest.IndexOf((byte)0);
        // Without a terminator the text runs to the buffer's end; empty or all-whitespace text
        // becomes null.
        if (end < 0) { end = rest.Length; }
        if (end == 0) { return null; }
        string text = Encoding.ASCII.GetString(rest.Slice(0, end)).Trim();
        return text.Length == 0 ? null : text;
    }

    private static string? Combine(string? vendor, string? product)
    {
        if (string.IsNullOrWhiteSpace(vendor))
        {
            return string.IsNullOrWhiteSpace(product) ? null : product.Trim();
        }
        // For example, vendor "ATA " and product " X1" give "ATA X1"; if only one is present, it
        // is returned trimmed.
        return string.IsNullOrWhiteSpace(product) ? vendor.Trim() : (vendor.Trim() + " " + product.Trim()).Trim();
    }
}
