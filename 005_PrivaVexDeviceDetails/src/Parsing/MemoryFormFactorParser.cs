using System.Globalization;
using PrivaVex.Core.Smbios;

namespace PrivaVex.DeviceDetails.Parsing;

/// <summary>
/// Maps RAM form-factor codes onto their display form — DIMM / SODIMM and the
/// other SMBIOS form factors. Pure, so the mapping is unit-testable without
/// WMI, CIM, or SMBIOS firmware tables.
/// </summary>
/// <remarks>
/// WMI's <c>Win32_PhysicalMemory.FormFactor</c> property is an unsigned 16-bit
/// code (not a string); this mapper converts that code into display text. The
/// numeric code mapping is documented in the API reference:
/// https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-physicalmemory#properties.
/// Unrecognized non-zero codes are displayed as "Form factor N" rather than
/// guessing a human-friendly label.
/// </remarks>
public static class MemoryFormFactorParser
{
    /// <summary>WMI <c>FormFactor = 8</c> — DIMM.</summary>
    public const ushort WmiDimm = 8;

    /// <summary>WMI <c>FormFactor = 12</c> — SODIMM.</summary>
    public const ushort WmiSodimm = 12;

    /// <summary>
    /// Maps a WMI <c>Win32_PhysicalMemory.FormFactor</c> code to the display
    /// string shown on the device page. Returns null for WMI's unknown code (0)
    /// so the caller can hide the row rather than invent a value; an unrecognized
    /// non-zero code is surfaced verbatim.
    /// </summary>
    /// <param name="formFactor">The raw WMI code.</param>
    /// <returns>
    /// <c>"DIMM"</c> for 8, <c>"SODIMM"</c> for 12, <c>"Form factor N"</c> for any
    /// other non-zero code, and <c>null</c> for 0.
    /// </returns>
    public static string? FromWmi(ushort formFactor) => formFactor switch
    {
        WmiDimm => "DIMM",
        WmiSodimm => "SODIMM",
        0 => null,
        _ => "Form factor " + formFactor.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Maps SMBIOS Table 17's memory-device form factor to the same display style.
    /// Returns null for any form factor without a display string here.
    /// </summary>
    /// <param name="formFactor">The parsed SMBIOS form-factor enum.</param>
    /// <returns>The display string, or <c>null</c> for an unmapped form factor.</returns>
    public static string? FromSmbios(MemoryFormFactor formFactor) => formFactor switch
    {
        MemoryFormFactor.Dimm => "DIMM",
        MemoryFormFactor.Sodimm => "SODIMM",
        MemoryFormFactor.Rimm => "RIMM",
        MemoryFormFactor.Srimm => "SRIMM",
        MemoryFormFactor.FbDimm => "FB-DIMM",
        MemoryFormFactor.RowOfChips => "Row of chips",
        MemoryFormFactor.Die => "Die",
        MemoryFormFactor.Other => "Other",
        MemoryFormFactor.Unknown => "Unknown",
        _ => null,
    };
}
