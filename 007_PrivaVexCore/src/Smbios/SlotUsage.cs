namespace PrivaVex.Core.Smbios;

/// <summary>
/// Current usage of a system slot: SMBIOS Type 9, offset 07h. The values are the spec codes.
/// </summary>
public enum SlotUsage : byte
{
    /// <summary>Code 00h or a code the spec does not define.</summary>
    NotSpecified = 0x00,
    Other = 0x01,
    Unknown = 0x02,
    Available = 0x03,
    InUse = 0x04,
    Unavailable = 0x05,
}
