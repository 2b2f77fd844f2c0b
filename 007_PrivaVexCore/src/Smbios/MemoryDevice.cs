namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// A placed memory module, from Memory Device (Type 17).
    /// Immutable: assign only via object initializer; the parser is the sole
    /// producer.
    /// </summary>
    public sealed class MemoryDevice
    {
        /// <summary>Installed size in MiB. Null when unknown.</summary>
        public int? SizeMb { get; init; }
        /// <summary>
        /// A SizeMb of 0 means no module is installed, while null means the size is unknown.
        /// </summary>
        public string DeviceLocator { get; init; } = string.Empty;
        public string BankLocator { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public string PartNumber { get; init; } = string.Empty;
        /// <summary>
        /// Speeds are 0 when the structure is too short to carry them.
        /// </summary>
        public int SpeedMts { get; init; }
        public int ConfiguredSpeedMts { get; init; }
        public MemoryFormFactor FormFactor { get; init; }
    }
}
