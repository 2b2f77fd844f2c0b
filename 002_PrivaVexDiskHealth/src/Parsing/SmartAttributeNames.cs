using System.Globalization;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Lookup of the standard SMART attribute name for an attribute identifier.
/// </summary>
/// <remarks>
/// Unknown IDs fall through to "Attribute 0x{ID:X2}".
/// </remarks>
public static class SmartAttributeNames
{
    /// <summary>Returns the standard SMART attribute name for <paramref name="id"/>.</summary>
    /// <param name="id">The SMART attribute identifier (1..255).</param>
    /// <returns>The standard SMART attribute name on a match, or "Attribute 0x{ID:X2}" for an unknown identifier.</returns>
    public static string Get(byte id) => id switch
    {
        0x01 => "Read Error Rate",
        0x02 => "Throughput Performance",
        0x03 => "Spin-Up Time",
        0x04 => "Start/Stop Count",
        0x05 => "Reallocated Sector Count",
        0x07 => "Seek Error Rate",
        0x08 => "Seek Time Performance",
        0x09 => "Power-On Hours",
        0x0A => "Spin Retry Count",
        0x0B => "Recalibration Retries",
        0x0C => "Power Cycle Count",
        0x0D => "Soft Read Error Rate",
        0x16 => "Current Helium Level",
        0xAA => "Available Reserved Space",
        0xAB => "Program Fail Count",
        0xAC => "Erase Fail Count",
        0xAD => "Wear Leveling Count",
        0xB1 => "Wear Leveling Count",
        0xB4 => "Unused Reserved Block Count",
        0xB5 => "Program Fail Count",
        0xB6 => "Erase Fail Count",
        0xB7 => "Runtime Bad Block",
        0xB8 => "End-to-End Error",
        0xBB => "Reported Uncorrectable Errors",
        0xBC => "Command Timeout",
        0xBD => "High Fly Writes",
        0xBE => "Airflow Temperature",
        0xBF => "G-Sense Error Rate",
        0xC0 => "Power-Off Retract Count",
        0xC1 => "Load Cycle Count",
        0xC2 => "Temperature",
        0xC3 => "Hardware ECC Recovered",
        0xC4 => "Reallocation Event Count",
        0xC5 => "Current Pending Sector Count",
        0xC6 => "Offline Uncorrectable Sector Count",
        0xC7 => "UDMA CRC Error Count",
        0xC8 => "Write Error Rate",
        0xCA => "Data Address Mark Errors",
        0xE7 => "SSD Life Left",
        0xE9 => "Media Wearout Indicator",
        0xF1 => "Total Host Writes",
        0xF2 => "Total Host Reads",
        _ => "Attribute 0x" + id.ToString("X2", CultureInfo.InvariantCulture),
    };
}
