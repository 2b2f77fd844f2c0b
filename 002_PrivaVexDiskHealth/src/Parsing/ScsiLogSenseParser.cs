using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Pure, dependency-free parser for SCSI LOG SENSE pages (0x2F informational exceptions,
/// 0x0D temperature) and generic LOG SENSE parameter-list traversal.
/// </summary>
/// <remarks>
/// <para>
/// SCSI LOG SENSE log page header (4 bytes): page code (byte 0), subpage code (byte 1),
/// page length (bytes 2-3, big-endian). Parameter list: parameter block header (4 bytes):
/// parameter code (bytes 0-1, big-endian), control byte (2), length (3).
/// </para>
/// <para>
/// Log page 0x2F general parameter 0x0000 carries the informational exception ASC/ASCQ in its first
/// two value bytes. Log page 0x0D general parameter 0x0000 carries the temperature: a 16-bit
/// big-endian value of 0..150 is taken as Celsius, and 201..450 as Kelvin converted to Celsius.
/// </para>
/// </remarks>
public static class ScsiLogSenseParser
{
    /// <summary>SCSI temperature LOG SENSE page code.</summary>
    public const byte TemperaturePage = 0x0D;

    /// <summary>SCSI informational exceptions log page code.</summary>
    public const byte InformationalExceptionsPage = 0x2F;

    /// <summary>SCSI general parameter code (0x0000).</summary>
    public const ushort GeneralParameter = 0x0000;

    private const int HeaderSize = 4;
    private const int ParameterHeaderSize = 4;

    /// <summary>
    /// Parses the drive temperature in Celsius from a log page 0x0D temperature page.
    /// </summary>
    /// <param name="page">A full log page starting at byte 0 with its 4-byte header. Non-temperature page codes still parse if formatted as a log-page parameter list.</param>
    /// <returns>Temperature in Celsius, or null when no general parameter carries a value in the Celsius or Kelvin band.</returns>
    public static double? ParseTemperatureCelsius(ReadOnlySpan<byte> page)
    {
        // Parameters are scanned in order, and the first general parameter with a value in either
        // band wins.
        foreach (var (code, value) in ReadParameters(page))
        {
            if (code != GeneralParameter || value.Length < 2)
            {
                continue;
            }

            // 0..150 is taken as degrees Celsius
            short reading = BinaryPrimitives.ReadInt16BigEndian(value);
            // The value is read as signed, so words of 0x8000 and above are negative and fall
            // outside both bands.
            if (reading is >= 0 and <= 150)
            {
                return reading;
            }

            // 201..450 is taken as Kelvin; any other value moves on to the next parameter
            if (reading > 200 && reading <= 450)
            {
                // For example, 313 gives 39.85. Values from 151 to 200 fit neither band.
                return reading - 273.15;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses the informational exceptions log page, extracting ASC and ASCQ.
    /// </summary>
    /// <param name="page">A full informational exceptions page (page code 0x2F) with its 4-byte header.</param>
    /// <returns>The ASC/ASCQ bytes from the general parameter (code 0x0000), or null/null when the page carries none.</returns>
    public static (byte? Asc, byte? Ascq) ParseInformationalExceptions(ReadOnlySpan<byte> page)
    {
        foreach (var (code, value) in ReadParameters(page))
        {
            // Only the first two value bytes are used. A general parameter with fewer than two
            // bytes is skipped, and the next one is tried.
            if (code != GeneralParameter || value.Length < 2)
            {
                continue;
            }

            return (value[0], value[1]);
        }

        return (null, null);
    }

    /// <summary>
    /// Parses the log-page length field from a 4-byte LOG SENSE header.
    /// </summary>
    /// <param name="page">A log page starting at byte 0 (at least 4 bytes).</param>
    /// <returns>The page length in bytes (big-endian bytes 2-3), or null if the span is too short.</returns>
    public static int? ParsePageLength(ReadOnlySpan<byte> page)
    {
        if (page.Length >= HeaderSize)
        {
            // This length excludes the 4-byte header.
            return BinaryPrimitives.ReadUInt16BigEndian(page.Slice(2, 2));
        }

        return null;
    }

    /// <summary>
    /// Iterates (parameter code, value bytes) pairs bounded by the log-page length field.
    /// Malformed inputs truncate rather than throw.
    /// </summary>
    private static List<(ushort Code, byte[] Value)> ReadParameters(ReadOnlySpan<byte> page)
    {
        var results = new List<(ushort Code, byte[] Value)>();
        if (page.Length < HeaderSize)
        {
            return results;
        }

        // The walk ends at the smaller of the buffer length and 4 + page length, so bytes past the
        // stated page are not read as parameters.
        int end = page.Length;
        ushort pageLength = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(2, 2));
        if (HeaderSize + pageLength < end)
        {
            end = HeaderSize + pageLength;
        }

        int offset = HeaderSize;
        // Each step needs a full 4-byte parameter header. With fewer bytes left, the walk stops.
        while (offset + ParameterHeaderSize <= end)
        {
            ushort code = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(offset, 2));
            byte paramLength = page[offset + 3];
            int start = offset + ParameterHeaderSize;

            // A value running past the buffer ends the walk, and parameters already read are kept.
            if (start + paramLength > page.Length)
            {
                break;
            }

            // The value is copied to an array because a span cannot be stored in a list.
            results.Add((code, page.Slice(start, paramLength).ToArray()));
            offset = start + paramLength;
        }

        return results;
    }
}
