using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Pure, dependency-free parser for the ATA SMART data sector (the 512-byte payload the SMART
/// READ DATA command produces).
/// </summary>
/// <remarks>
/// <para>
/// SMART READ DATA data-sector layout (ATA8-ACS, identical to the SMART READ THRESHOLDS sector):
/// </para>
/// <list type="bullet">
///   <item><description>offset 0-1: data structure revision number.</description></item>
///   <item><description>offset 2-361: up to 30 vendor attribute entries, 12 bytes each.</description></item>
///   <item><description>offset 362-511: reserved / checksum.</description></item>
/// </list>
/// <para>
/// Each 12-byte vendor attribute entry is: attribute ID (1 byte), attribute flags (2 bytes), current
/// (normalized) value (1 byte), worst/lowest value (1 byte), raw value (6 bytes little-endian), and
/// one reserved byte. An attribute ID of 0x00 means the slot is unused.
/// </para>
/// <para>
/// The READ DATA sector does not carry the per-attribute failure thresholds — those are returned by
/// the separate SMART READ THRESHOLDS command (see <see cref="ParseThresholds"/>) and may be passed to
/// <see cref="ParseAttributes"/>.
/// </para>
/// <para>
/// The IDENTIFY DEVICE words used here:
/// </para>
/// <list type="bullet">
///   <item><description>word 80: major revision number (bit N set => ATA/ATAPI-N supported).</description></item>
///   <item><description>word 85: command set enabled; bit 0 = SMART enabled.</description></item>
///   <item><description>word 82: command set supported; bit 0 = SMART feature set supported.</description></item>
///   <item><description>word 76: SATA Capabilities; Gen3 = bit 3, Gen2 = bit 2.</description></item>
///   <item><description>word 77: SATA Additional Capabilities; bits 1-3 = current negotiated speed.</description></item>
///   <item><description>word 217: nominal media rotation rate; 0x0001 = solid-state device.</description></item>
/// </list>
/// </remarks>
public static class AtaSmartParser
{
    /// <summary>Size, in bytes, of one SMART data sector.</summary>
    public const int SectorSize = 512;

    /// <summary>Byte offset of the first vendor attribute entry within the SMART data sector.</summary>
    public const int AttributeTableOffset = 2;

    /// <summary>Size, in bytes, of one vendor attribute entry.</summary>
    public const int AttributeEntrySize = 12;

    /// <summary>Maximum number of vendor attribute entries in one SMART data sector.</summary>
    public const int MaxAttributes = 30;

    /// <summary>Byte offset of the raw (48-bit little-endian) value within one 12-byte vendor attribute entry.</summary>
    public const int RawValueOffset = 5;

    /// <summary>Length, in bytes, of the raw value field.</summary>
    public const int RawValueLength = 6;

    /// <summary>Word index (byte offset = 2 x word) of the IDENTIFY rotation-rate field.</summary>
    public const int RotationRateWord = 217;

    /// <summary>Word index (byte offset = 2 x word) of the IDENTIFY command-sets-supported field.</summary>
    public const int CommandSetSupportedWord = 82;

    /// <summary>Word index (byte offset = 2 x word) of the IDENTIFY command-sets-enabled field.</summary>
    public const int CommandSetEnabledWord = 85;

    /// <summary>Word index (byte offset = 2 x word) of the IDENTIFY major-revision field.</summary>
    public const int MajorVersionWord = 80;

    /// <summary>Word index (byte offset = 2 x word) of the IDENTIFY SATA Capabilities field (word 76).</summary>
    public const int SerialAtaCapabilitiesWord = 76;

    /// <summary>Word index (byte offset = 2 x word) of the IDENTIFY SATA Capabilities Additional field (word 77).</summary>
    public const int SerialAtaCapabilitiesAdditionalWord = 77;

    /// <summary>
    /// Parses the vendor attributes from a 512-byte SMART data sector.
    /// </summary>
    /// <param name="sector">A 512-byte SMART data sector produced by READ DATA. Larger or smaller spans are accepted; the attribute table is always at offset 2 and at most 30 entries are read.</param>
    /// <param name="thresholds">Optional per-attribute failure thresholds, keyed by attribute ID. Normally taken from the SMART READ THRESHOLDS command (<see cref="ParseThresholds"/>); when omitted, threshold 0 is used.</param>
    /// <returns>The attributes with a non-zero ID, in on-disk order. Empty when the sector is too short to hold a single entry.</returns>
    public static IReadOnlyList<SmartAttribute> ParseAttributes(ReadOnlySpan<byte> sector,
        IReadOnlyDictionary<byte, byte>? thresholds = null)
    {
        var results = new List<SmartAttribute>();
        // Fewer than 14 bytes cannot hold one entry after the 2-byte revision field, so nothing is
        // parsed.
        if (sector.Length < AttributeTableOffset + AttributeEntrySize)
        {
            return results;
        }

        // Only whole entries count. A 512-byte sector gives (512 - 2) / 12 = 42, which is then
        // capped at 30, and a trailing partial entry is ignored.
        int available = (sector.Length - AttributeTableOffset) / AttributeEntrySize;
        int count = Math.Min(MaxAttributes, available);

        for (int i = 0; i < count; i++)
        {
            int offset = AttributeTableOffset + i * AttributeEntrySize;
            var entry = sector.Slice(offset, AttributeEntrySize);

            byte id = entry[0];
            if (id == 0)
            {
                // An attribute ID of 0x00 marks an unused slot.
                continue;
            }

            // Byte 3 is the normalized current value and byte 4 the worst. The flags in bytes 1-2
            // and the reserved byte 11 are not read.
            byte current = entry[3];
            byte worst = entry[4];
            long raw = ReadRawValue(entry);

            // Stays 0 when no table is given or the ID has no entry in it.
            byte threshold = 0;
            if (thresholds is not null && thresholds.TryGetValue(id, out var t))
            {
                threshold = t;
            }

            results.Add(new SmartAttribute(id, SmartAttributeNames.Get(id), current, worst, threshold, raw));
        }

        return results;
    }

    /// <summary>
    /// Parses the per-attribute failure thresholds from a 512-byte SMART READ THRESHOLDS sector.
    /// </summary>
    /// <param name="sector">A 512-byte SMART READ THRESHOLDS sector. Larger or smaller spans are accepted.</param>
    /// <returns>A dictionary of attribute ID to failure threshold. Empty when the sector is too short to hold a single entry.</returns>
    public static IReadOnlyDictionary<byte, byte> ParseThresholds(ReadOnlySpan<byte> sector)
    {
        var results = new Dictionary<byte, byte>();
        // Same length rule and 30-entry cap as ParseAttributes, so both walks visit the same
        // slots.
        if (sector.Length < AttributeTableOffset + AttributeEntrySize)
        {
            return results;
        }

        int available = (sector.Length - AttributeTableOffset) / AttributeEntrySize;
        int count = Math.Min(MaxAttributes, available);

        for (int i = 0; i < count; i++)
        {
            int offset = AttributeTableOffset + i * AttributeEntrySize;
            var entry = sector.Slice(offset, AttributeEntrySize);

            byte id = entry[0];
            if (id == 0)
            {
                continue;
            }

            // In the thresholds sector, byte 1 of each entry is the threshold. A repeated ID keeps
            // the last value read.
            results[id] = entry[1];
        }

        return results;
    }

    /// <summary>
    /// Parses the IDENTIFY DEVICE data (256 little-endian words in a 512-byte sector) for the media
    /// type, the nominal rotation rate and the SMART feature set state.
    /// </summary>
    /// <remarks>
    /// Rotation rate (word 217): 0x0001 = non-rotating (solid-state) media; a value in the
    /// 0x0401..0xFFFE range is the nominal RPM; any other value leaves both the media type and the
    /// rotation rate unknown.
    /// </remarks>
    public static AtaIdentifyInfo ParseIdentify(ReadOnlySpan<byte> sector)
    {
        // Word 217 sits at bytes 434-435, so at least 436 bytes are needed. Shorter spans leave
        // both the media type and the RPM null.
        const int rotationRateWordByteIndex = RotationRateWord * 2;

        bool? isSolidState = null;
        int? rotationRateRpm = null;
        if (sector.Length >= rotationRateWordByteIndex + 2)
        {
            var value = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(rotationRateWordByteIndex, 2));
            // 0x0000, 0x0002..0x0400 and 0xFFFF are neither the solid-state marker nor an RPM, so
            // both fields stay null.
            if (value == 0x0001)
            {
                isSolidState = true;
            }
            else if (value is >= 0x0401 and <= 0xFFFE)
            {
                isSolidState = false;
                rotationRateRpm = value;
            }
        }

        // SMART support is read from the same span on its own length check, so it can be known
        // while the rotation rate is not.
        return new AtaIdentifyInfo(
            isSolidState,
            rotationRateRpm,
            ParseSmartSupport(sector));
    }

    /// <summary>
    /// SMART support state from IDENTIFY words 82 (supported command-set bit 0) and 85 (enabled bit 0):
    /// <c>SupportedAndEnabled</c> if both are set; <c>SupportedAndDisabled</c> if support is set but
    /// enable is clear; <c>Unsupported</c> if support is clear. Too-short spans return
    /// <c>Unknown</c>.
    /// </summary>
    public static AtaSmartSupport ParseSmartSupport(ReadOnlySpan<byte> sector)
    {
        const int commandSetSupportedWordByteIndex = CommandSetSupportedWord * 2;
        const int commandSetEnabledWordByteIndex = CommandSetEnabledWord * 2;
        // Word 85 lies past word 82, so this single check covers both reads (172 bytes).
        if (sector.Length < commandSetEnabledWordByteIndex + 2)
        {
            return AtaSmartSupport.Unknown;
        }

        var commandSetSupported = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(commandSetSupportedWordByteIndex, 2));
        var commandSetEnabled = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(commandSetEnabledWordByteIndex, 2));
        var supported = (commandSetSupported & 0x0001) != 0;
        var enabled = (commandSetEnabled & 0x0001) != 0;
        // Support decides first: an enabled bit without the support bit still reports Unsupported.
        if (!supported)
        {
            return AtaSmartSupport.Unsupported;
        }

        return enabled ? AtaSmartSupport.SupportedAndEnabled : AtaSmartSupport.SupportedAndDisabled;
    }

    /// <summary>
    /// ATA major interface version from IDENTIFY word 80 — bit N set means ATA/ATAPI-N is supported.
    /// Returns the highest set bit between 14 and 1; 0 when the word is 0x0000 or 0xFFFF (not
    /// reported) or has none of those bits set; null when the span is too short.
    /// </summary>
    public static int? ParseAtaMajorVersion(ReadOnlySpan<byte> sector)
    {
        // byte 160 = word 80
        const int byteOffset = MajorVersionWord * 2;
        if (sector.Length < byteOffset + 2)
        {
            return null;
        }

        var word80 = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(byteOffset, 2));
        // All-clear and all-set both mean the field is not reported.
        if (word80 == 0 || word80 == 0xFFFF)
        {
            return 0;
        }

        // The highest set bit wins, so 0x01F0 (bits 4-8) gives 8. Bits 15 and 0 are never
        // returned.
        for (int bit = 14; bit > 0; bit--)
        {
            if ((word80 & (1 << bit)) != 0)
            {
                return bit;
            }
        }
        return 0;
    }

    /// <summary>
    /// Does this drive advertise <b>Serial ATA Gen3 (6 Gb/s) or Gen2 (3 Gb/s)</b> — "SATA/300 or
    /// better": true when word 76 has bit 2 or bit 3 set, or word 77 reports a negotiated speed of
    /// Gen2 or higher. Invalid (0 / 65535) word 76 returns <see langword="false"/>; a too-short span
    /// returns <see langword="null"/>.
    /// </summary>
    public static bool? ParseSata300OrBetter(ReadOnlySpan<byte> sector)
    {
        // byte 152 = word 76, byte 154 = word 77
        const int sataCapabilitiesByteIndex = SerialAtaCapabilitiesWord * 2;
        // Words 76 and 77 are read together, so 156 bytes are needed.
        if (sector.Length < sataCapabilitiesByteIndex + 4)
        {
            return null;
        }

        var word76 = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(sataCapabilitiesByteIndex, 2));
        var word77 = BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(sataCapabilitiesByteIndex + 2, 2));
        // When word 76 is not reported, word 77 is not consulted either.
        if (word76 == 0 || word76 == 0xFFFF)
        {
            return false;
        }

        // Mask 0x000C selects bits 2-3 of word 76. Bits 1-3 of word 77, shifted down, are the
        // speed code: 0x0006 gives 3, and any code of 2 or more passes.
        return (word76 & 0x000C) != 0 || ((word77 & 0x000E) >> 1) >= 2;
    }

    private static long ReadRawValue(ReadOnlySpan<byte> entry)
    {
        // Bytes 5-10 are combined little-endian into 48 bits, which always fit a non-negative
        // long. For example, 10 27 00 00 00 00 gives 0x2710 = 10000.
        long value = 0;
        for (int i = 0; i < RawValueLength; i++)
        {
            value |= (long)entry[RawValueOffset + i] << (8 * i);
        }

        return value;
    }

    /// <summary>
    /// Power-on hours (SMART attribute 9, Power_On_Hours) — the raw value of attribute 0x09, not
    /// converted to any unit. null if attribute 9 is not in the set.
    /// </summary>
    public static long? TryGetPowerOnHours(IReadOnlyList<SmartAttribute> attributes)
    {
        // If the list holds more than one attribute 9, the first one wins.
        foreach (var attribute in attributes)
        {
            if (attribute.Id == 0x09)
            {
                return attribute.Raw;
            }
        }

        return null;
    }

    /// <summary>
    /// Drive temperature in Celsius — the low 16 bits of the raw value of the first attribute 190
    /// (Airflow Temperature) or 194 (Temperature) in the list whose reading lies in the plausible
    /// 1..149 band. null if there is none.
    /// </summary>
    public static double? TryGetTemperatureCelsius(IReadOnlyList<SmartAttribute> attributes)
    {
        foreach (var attribute in attributes)
        {
            // Whichever of 190 and 194 comes first in the list and passes the band is used.
            if (attribute.Id is 0xBE or 0xC2)
            {
                // Only the low 16 bits are read, so raw 0x00140024 gives 0x24 = 36. A reading of 0
                // or 150 and above moves on to the next candidate.
                int raw = (int)(attribute.Raw & 0xFFFF);
                if (raw is > 0 and < 150)
                {
                    return raw;
                }
            }
        }

        return null;
    }
}
