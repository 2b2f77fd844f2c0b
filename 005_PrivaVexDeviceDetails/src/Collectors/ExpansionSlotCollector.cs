/*
 * Groups the firmware's SMBIOS Type 9 slot records into categories based on their designation
 * text, and reports total and free counts for each category. Collect classifies every slot, drops
 * the ones that fall into Other, and emits one group per remaining category in the fixed
 * CategoryOrder sequence. Each group may carry one note that cross-checks the slot data against
 * the drive list and RAM record passed to the constructor. A missing slot table, a table with no
 * recognisable designation, or a thrown exception each yields an Unavailable result instead of an
 * exception.
 */
namespace PrivaVex.DeviceDetails.Collectors
{
    using PrivaVex.Core.Smbios;
    using PrivaVex.DeviceDetails.Models;
    using PrivaVex.DeviceDetails.Parsing;

    /// <summary>
    /// Expansion slots: SMBIOS Type 9 inventory joined against drives and RAM; every finding
    /// is firmware-reported.
    /// </summary>
    public sealed class ExpansionSlotCollector
    {
        /// <summary>
        /// Sets the order of the output groups; a bucket whose category is not in this array is
        /// filled but never emitted.
        /// </summary>
        private static readonly ExpansionSlotCategory[] CategoryOrder =
        {
            ExpansionSlotCategory.M2,
            ExpansionSlotCategory.Sata,
            ExpansionSlotCategory.DriveBay,
            ExpansionSlotCategory.MemorySlot,
            ExpansionSlotCategory.PcieX16,
        };

        private readonly Core.Smbios.SmbiosInfo? _smbios;
        private readonly IReadOnlyList<StorageDriveInfo> _drives;
        private readonly RamInfo? _ram;

        public ExpansionSlotCollector(
            Core.Smbios.SmbiosInfo? smbios,
            IReadOnlyList<StorageDriveInfo>? drives = null,
            RamInfo? ram = null)
        {
            _smbios = smbios;
            // An absent drive list becomes empty, so the M.2 check then counts zero NVMe drives
            // and cannot raise its mismatch note.
            _drives = drives ?? [];
            _ram = ram;
        }

        public ExpansionSlotInfo Collect()
        {
            // One timestamp is taken before any work, so the success path and every failure path
            // report the same collection time.
            var now = DateTime.Now;
            try
            {
                var slots = _smbios?.Slots;
                if (slots is null || slots.Count == 0)
                {
                    return ExpansionSlotInfo.Unavailable(
                        "Firmware did not expose any SMBIOS Type 9 system slots.", now);
                }

                // Classify from SMBIOS alone, no third-party data.
                var buckets = new Dictionary<ExpansionSlotCategory, List<SystemSlot>>();
                foreach (var slot in slots)
                {
                    var category = SlotDesignationClassifier.Classify(slot.SlotDesignation);
                    if (category == ExpansionSlotCategory.Other)
                    {
                        continue;
                    }

                    if (!buckets.TryGetValue(category, out var list))
                    {
                        list = new List<SystemSlot>();
                        buckets[category] = list;
                    }

                    list.Add(slot);
                }

                // Reached when slots exist but every designation classified as Other.
                if (buckets.Count == 0)
                {
                    return ExpansionSlotInfo.Unavailable(
                        "SMBIOS Type 9 slots are present but none matches a known designation " +
                        "(M.2, SATA, bay, DIMM or PCIe x16).",
                        now);
                }

                var groups = new List<ExpansionSlotGroup>();
                foreach (var category in CategoryOrder)
                {
                    if (buckets.TryGetValue(category, out var categorySlots))
                    {
                        groups.Add(BuildGroup(category, categorySlots));
                    }
                }

                return new ExpansionSlotInfo { Groups = groups, CollectedAt = now };
            }
            catch (Exception ex)
            {
                return ExpansionSlotInfo.Unavailable($"Expansion slots could not be read: {ex.Message}", now);
            }
        }

        // Total = Free + In-use by construction.
        private ExpansionSlotGroup BuildGroup(ExpansionSlotCategory category, List<SystemSlot> slots)
        {
            // Free counts the slots whose IsFree holds. Designations keeps one entry per slot in
            // firmware order, duplicates included, and shows blank names as (unnamed).
            var free = slots.Count(s => s.IsFree);

            return new ExpansionSlotGroup
            {
                Category = category,
                Total = slots.Count,
                Free = free,
                Designations = slots.Select(s => string.IsNullOrWhiteSpace(s.SlotDesignation)
                    ? "(unnamed)"
                    : s.SlotDesignation.Trim()).ToList(),
                Note = BuildNote(category, slots, free),
            };
        }

        /// <summary>
        /// Returns at most one note. For M.2, the drive-count mismatch takes precedence over the
        /// wireless hint. For memory slots, a note appears only when the RAM record has a SlotTotal
        /// that differs from this group's count. Other categories get none.
        /// </summary>
        private string? BuildNote(ExpansionSlotCategory category, List<SystemSlot> slots, int free)
        {
            if (category == ExpansionSlotCategory.M2)
            {
                var inUse = slots.Count - free;
                var nvmeDrives = _drives.Count(d =>
                    d.ConnectionType?.StartsWith("NVMe", StringComparison.OrdinalIgnoreCase) == true);

                // Example: three slots with one free give inUse 2. Two drives whose ConnectionType
                // starts with NVMe, in any case, give no note; three give the mismatch note.
                if (nvmeDrives > inUse)
                {
                    return $"{nvmeDrives} NVMe drive(s) detected but only {inUse} M.2 slot(s) reported in use; " +
                           "firmware slot data may be incomplete.";
                }

                if (slots.Any(s => SlotDesignationClassifier.LooksLikeWirelessM2(s.SlotDesignation)))
                {
                    return "Some M.2 designations look like wireless slots; verify before recommending a storage upgrade.";
                }

                return null;
            }

            if (category == ExpansionSlotCategory.MemorySlot && _ram?.SlotTotal is int ramTotal
                && ramTotal != slots.Count)
            {
                return $"Firmware reports {slots.Count} memory socket(s) here and {ramTotal} in the RAM section.";
            }

            return null;
        }
    }
}
