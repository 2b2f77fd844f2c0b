namespace PrivaVex.DiskHealth.Models;

/// <summary>SMART support state reported by the ATA IDENTIFY page.</summary>
public enum AtaSmartSupport
{
    /// <summary>The SMART support state was not reported.</summary>
    Unknown,

    /// <summary>SMART capability is reported and SMART is enabled in the drive firmware.</summary>
    SupportedAndEnabled,

    /// <summary>SMART capability is reported but SMART is disabled; SMART data cannot be trusted as current status.</summary>
    SupportedAndDisabled,

    /// <summary>The drive reports it does not support SMART.</summary>
    Unsupported
}

/// <summary>Human-readable wording for an ATA SMART support decision.</summary>
public static class AtaSmartSupportText
{
    /// <summary>Short label for headings and status lines.</summary>
    /// <param name="support">Support state to format.</param>
    /// <returns>Short label.</returns>
    public static string Title(AtaSmartSupport support) => support switch
    {
        AtaSmartSupport.SupportedAndEnabled => "SMART supported and enabled",
        AtaSmartSupport.SupportedAndDisabled => "SMART supported but disabled",
        AtaSmartSupport.Unsupported => "SMART not supported",
        _ => "SMART support unknown"
    };

    /// <summary>Sentence-case reason for the detail pane and warnings.</summary>
    /// <param name="support">Support state to explain.</param>
    /// <returns>Reason text.</returns>
    public static string Reason(AtaSmartSupport support) => support switch
    {
        AtaSmartSupport.SupportedAndEnabled =>
            "The drive reports SMART in IDENTIFY words 82 and 85 (both bit 0 set).",
        AtaSmartSupport.SupportedAndDisabled =>
            "The drive supports SMART (word 82 bit 0) but it is disabled in the drive firmware (word 85 bit 0 is clear).",
        AtaSmartSupport.Unsupported =>
            "The drive does not report SMART support (IDENTIFY word 82 bit 0 is clear).",
        _ => "The SMART support state was not reported by this device."
    };
}
