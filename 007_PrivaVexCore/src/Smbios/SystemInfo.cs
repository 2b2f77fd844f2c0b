using System;

namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// Machine identity facts from the System Information (Type 1) table.
    /// Immutable: assign only via object initializer.
    /// </summary>
    public sealed class SystemInfo
    {
        /// <summary>
        /// Null when the structure is too short or holds an all-zeros or all-ones placeholder.
        /// </summary>
        public Guid? Uuid { get; init; }
        public string Manufacturer { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string SkuNumber { get; init; } = string.Empty;
    }
}
