namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// Board memory limits, from Physical Memory Array (Type 16).
    /// Immutable: assign only via object initializer; the parser is the sole
    /// producer.
    /// </summary>
    public sealed class PhysicalMemoryArray
    {
        /// <summary>
        /// Stays 80000000h when neither the 32-bit nor the extended field gives a usable capacity.
        /// </summary>
        public uint MaxCapacityKb { get; init; }
        public bool IsMaxCapacityKnown
        {
            get { return MaxCapacityKb != 0x80000000u; }
        }

        /// <summary>
        /// Zero when the field is absent. Only FFFEh is reported as an unknown count.
        /// </summary>
        public int MemoryDeviceCount { get; init; }
        public bool IsMemoryDeviceCountKnown
        {
            get { return MemoryDeviceCount != 0xFFFE; }
        }
        public byte MemoryErrorCorrection { get; init; }
    }
}
