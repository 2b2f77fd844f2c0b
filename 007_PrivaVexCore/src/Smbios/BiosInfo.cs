namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// Firmware facts from the BIOS Information (Type 0) table.
    /// Immutable: assign only via object initializer.
    /// </summary>
    public sealed class BiosInfo
    {
        public string Vendor { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string ReleaseDate { get; init; } = string.Empty;
        /// <summary>
        /// Major and minor joined by a dot, or empty when either byte is missing or reads FFh.
        /// </summary>
        public string SmbiosMajorMinor { get; init; } = string.Empty;
    }
}
