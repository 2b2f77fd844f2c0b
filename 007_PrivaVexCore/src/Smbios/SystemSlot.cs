namespace PrivaVex.Core.Smbios
{
    /// <summary>
    /// One row of the System Slots (Type 9) table.
    /// </summary>
    public sealed class SystemSlot
    {
        public string SlotDesignation { get; init; } = string.Empty;
        public byte SlotType { get; init; }
        public SlotUsage CurrentUsage { get; init; }
        public byte? BusWidth { get; init; }
        /// <summary>
        /// Only Available counts as free. Unknown and NotSpecified slots are not treated as free.
        /// </summary>
        public bool IsFree
        {
            get { return CurrentUsage == SlotUsage.Available; }
        }
    }
}
