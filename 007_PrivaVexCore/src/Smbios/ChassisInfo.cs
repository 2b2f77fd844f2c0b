namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// Chassis facts from the System Enclosure (Type 3) table.
    /// Immutable: assign only via object initializer.
    /// </summary>
    public sealed class ChassisInfo
    {
        /// <summary>
        /// The raw enclosure type byte, or 0 when the structure is too short to hold it.
        /// </summary>
        public byte Type { get; init; }
        public string Manufacturer { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
    }
}
