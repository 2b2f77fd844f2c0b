/*
 * Ranks upgrade candidates from one device snapshot. The CPU, the RAM, the best-scoring GPU and
 * each drive become a UnitScore holding weighted dimensions, a rationale text and an Order.
 * Analyze fills the list through the Add methods, then scores each unit with
 * UpgradeScoring.Combine, a weighted average in 0–100 over the available dimensions only. It sorts
 * by score, breaks ties by Order and keeps at most eight units. If no unit has data, or the top
 * score falls in the Low band, a single muted message is returned instead of the ranking.
 */
using System.Collections.Generic;
using System.Linq;
using PrivaVex.Core.Configuration;
using PrivaVex.DeviceDetails.Models;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DeviceDetails.Analysis;

/// <summary>
/// Pure evaluation of a single <see cref="DeviceDetailsSnapshot"/> (no hardware access in this file).
/// Scores each upgradable unit from its utilisation, capacity headroom and free expansion slots and
/// ranks the result. The CPU is replacement-only; RAM, the best-scoring GPU and each drive are the
/// expansion/upgrade units.
/// </summary>
public static class UpgradeAnalyzer
{
    /// <summary>
    /// The maximum number of candidates returned.
    /// </summary>
    public const int MaxCandidates = 8;

    /// <summary>Returned as the only candidate when no unit scores above the low band.</summary>
    public const string NoOpportunityMessage = "No significant upgrade opportunities detected.";

    /// <summary>
    /// Ranks candidates from a snapshot. Units with no available data at all are omitted entirely;
    /// at most <see cref="MaxCandidates"/> candidates are returned.
    /// </summary>
    public static IReadOnlyList<UpgradeCandidate> Analyze(DeviceDetailsSnapshot snapshot, UpgradeAnalysisOptions? options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A null options object, or one whose Weights or Bands is null, falls back to
        // default-constructed weights and bands for that part.
        UpgradeWeights weights = options?.Weights ?? new UpgradeWeights();
        UpgradeBands bands = options?.Bands ?? new UpgradeBands();

        List<UnitScore> units = [];
        AddCpu(snapshot.Cpu, weights, units);
        AddRam(snapshot.Ram, weights, units);
        AddGpu(snapshot, weights, units);
        AddDrives(snapshot, weights, units);

        // A unit is dropped when none of its dimensions is available. Combine would return 0 for
        // it, which would otherwise rank as a real score. Ties keep the Order sequence CPU, RAM,
        // GPU, then drives. Take runs after the sort, so the eight highest-scoring units survive.
        List<(UnitScore Unit, double Score)> scored = units
            .Where(u => u.Dimensions.Any(d => d.IsAvailable))
            .Select(u => (Unit: u, Score: UpgradeScoring.Combine(u.Dimensions)))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Unit.Order)
            .Take(MaxCandidates)
            .ToList();

        // The list is sorted in descending order, so checking only the first score is enough: if
        // the top score is Low, every score is. For example, with a Moderate threshold of 40 and a
        // best score of 35, only the muted message is returned.
        if (scored.Count == 0 || UpgradeScoring.Band(scored[0].Score, bands) == UpgradeBand.Low)
        {
            return [UpgradeCandidate.Muted(NoOpportunityMessage)];
        }

        List<UpgradeCandidate> result = new(scored.Count);
        for (int i = 0; i < scored.Count; i++)
        {
            UnitScore unit = scored[i].Unit;
            double score = scored[i].Score;
            UpgradeBand band = UpgradeScoring.Band(score, bands);
            // The band is recomputed for each candidate, so lower-ranked entries can still be Low
            // and stay listed. Only rank 1 gets the suffix.
            string rationale = i == 0 && band != UpgradeBand.Low
                ? unit.Rationale + " → strongest headroom."
                : unit.Rationale;

            result.Add(new UpgradeCandidate
            {
                Rank = i + 1,
                Name = unit.Name,
                Score = score,
                Band = band,
                Rationale = rationale,
                IsReplacementOnly = unit.IsReplacementOnly,
            });
        }

        return result;
    }

    private static void AddCpu(CpuInfo cpu, UpgradeWeights weights, List<UnitScore> units)
    {
        // The CPU has only the utilisation dimension. When the load is unknown, that dimension is
        // unavailable and Analyze drops the CPU entirely.
        List<ScoreDimension> dims =
        [
            new(weights.Util, cpu.UtilizationPercent ?? 0d, cpu.UtilizationPercent.HasValue),
        ];

        List<string> parts = [];
        if (cpu.UtilizationPercent is double util)
        {
            parts.Add($"{Fmt(util)}% load");
        }
        else
        {
            parts.Add("load unavailable");
        }

        // The cores and threads text is added only when both counts are known.
        if (cpu.Cores is int cores && cpu.Threads is int threads)
        {
            parts.Add(cores.ToString(System.Globalization.CultureInfo.InvariantCulture) + " cores / "
                + threads.ToString(System.Globalization.CultureInfo.InvariantCulture) + " threads");
        }

        units.Add(new UnitScore
        {
            Order = 0,
            Name = "CPU",
            IsReplacementOnly = true,
            Rationale = "CPU — " + string.Join(", ", parts) + " (replacement-only).",
            Dimensions = dims,
        });
    }

    private static void AddRam(RamInfo ram, UpgradeWeights weights, List<UnitScore> units)
    {
        // Slot headroom counts only when both slot counts are present and the total is positive,
        // which also keeps SlotHeadroom from dividing by zero.
        bool expansionFeasible = ram.SlotFree is not null && ram.SlotTotal is not null && ram.SlotTotal > 0;
        bool capacityKnown = ram.PlatformMaxBytes is > 0 && ram.TotalBytes is > 0;

        List<ScoreDimension> dims =
        [
            new(weights.Util, ram.UsedPercent ?? 0d, ram.UsedPercent.HasValue),
            new(
                weights.Capacity,
                UpgradeScoring.CapacityHeadroom(ram.PlatformMaxBytes, ram.TotalBytes),
                capacityKnown),
            new(
                weights.Slots,
                UpgradeScoring.SlotHeadroom(ram.SlotFree, ram.SlotTotal),
                expansionFeasible),
        ];

        // RAM counts as replacement-only when its slot data is unusable or no slot is free.
        bool isReplacementOnly = !expansionFeasible || ram.SlotFree == 0;

        List<string> parts = [];
        // The used bytes fall back to installed minus available. For example, 16 GB installed with
        // 6 GB available gives 10 GB used.
        long? used = ram.UsedBytes ?? (ram.TotalBytes is long t && ram.AvailableBytes is long a ? t - a : null);
        // The full usage text needs the percentage, the total and the used bytes. Otherwise only
        // the installed size is shown, or a placeholder.
        if (ram.UsedPercent is double pct && ram.TotalBytes is long total && used is long usedBytes)
        {
            parts.Add($"{Fmt(pct)}% used ({Gb(usedBytes)}/{Gb(total)} GB)");
        }
        else if (ram.TotalBytes is long totalOnly)
        {
            parts.Add($"{Gb(totalOnly)} GB installed");
        }
        else
        {
            parts.Add("usage unavailable");
        }

        if (expansionFeasible)
        {
            // The null-forgiving operators rely on expansionFeasible, which has already confirmed
            // that both counts are non-null.
            parts.Add(ram.SlotFree!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of "
                + ram.SlotTotal!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                + RamFormWord(ram) + " slots free");
        }

        if (ram.PlatformMaxBytes is long max)
        {
            parts.Add($"platform max {Gb(max)} GB");
        }

        units.Add(new UnitScore
        {
            Order = 1,
            Name = "RAM",
            IsReplacementOnly = isReplacementOnly,
            Rationale = "RAM — " + string.Join(", ", parts) + (isReplacementOnly ? " (replacement-only)." : "."),
            Dimensions = dims,
        });
    }

    private static void AddGpu(DeviceDetailsSnapshot snapshot, UpgradeWeights weights, List<UnitScore> units)
    {
        // Combine never returns below 0, so the -1 start lets the first GPU always win. The strict
        // comparison below keeps the earlier GPU when two scores tie.
        UnitScore? best = null;
        double bestScore = -1d;

        foreach (GpuInfo gpu in snapshot.Gpus)
        {
            // Expansion-slot availability is a machine-level fact, not a property of whichever
            // card happens to rank first, so every GPU is scored against the same PCIe x16 count.
            (int Free, int Total)? slots = snapshot.Slots.Combine(ExpansionSlotCategory.PcieX16);
            // A machine without PCIe x16 slot data scores its GPUs on VRAM usage alone, because
            // the slot dimension is unavailable.
            bool slotsAvailable = slots is not null;
            List<ScoreDimension> dims =
            [
                new(weights.Util, gpu.VramUsedPercent ?? 0d, gpu.VramUsedPercent.HasValue),
                new(
                    weights.Slots,
                    UpgradeScoring.SlotHeadroom(slots?.Free, slots?.Total),
                    slotsAvailable),
            ];

            // Analyze scores the kept GPU again from the same dimensions, which gives the same
            // value.
            double score = UpgradeScoring.Combine(dims);
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            // With no slot data or no free x16 slot, the card can only be swapped, not added to.
            bool isReplacementOnly = slots is null || slots.Value.Free == 0;

            List<string> parts = [];
            if (gpu.VramUsedBytes is long used && gpu.VramTotalBytes is long vramTotal)
            {
                parts.Add($"VRAM {Gb(used)}/{Gb(vramTotal)} GB used ({Fmt(gpu.VramUsedPercent ?? 0d)}%)");
            }
            else if (gpu.VramTotalBytes is long vramOnly)
            {
                parts.Add($"VRAM {Gb(vramOnly)} GB");
            }
            else
            {
                parts.Add("VRAM usage unavailable");
            }

            if (slots is { } combined)
            {
                parts.Add(combined.Free.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of "
                    + combined.Total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " PCIe x16 slots free");
            }

            best = new UnitScore
            {
                Order = 2,
                Name = "GPU " + gpu.NameText,
                IsReplacementOnly = isReplacementOnly,
                Rationale = "GPU " + gpu.NameText + " — " + string.Join(", ", parts)
                    + (isReplacementOnly ? " (replacement-only)." : "."),
                Dimensions = dims,
            };
        }

        if (best is not null)
        {
            units.Add(best);
        }
    }

    private static void AddDrives(DeviceDetailsSnapshot snapshot, UpgradeWeights weights, List<UnitScore> units)
    {
        // Drives are numbered from 3, so on tied scores they sort after the GPU and keep their
        // snapshot order among themselves.
        int order = 3;
        foreach (StorageDriveInfo drive in snapshot.Drives)
        {
            (int Free, int Total)? slots = StorageSlots(snapshot.Slots, drive);

            List<ScoreDimension> dims =
            [
                new(weights.Util, drive.UsedPercent ?? 0d, drive.UsedPercent.HasValue),
                new(weights.Slots, UpgradeScoring.SlotHeadroom(slots?.Free, slots?.Total), slots is not null),
            ];

            // The same rule as for RAM and the GPU applies: without slot data or a free matching
            // slot, the drive is replacement-only.
            bool isReplacementOnly = slots is null || slots.Value.Free == 0;
            string name = DriveName(drive);

            List<string> parts = [];
            // The capacity must be positive before the byte figures are shown. Otherwise the text
            // falls back to the bare percentage.
            if (drive.UsedPercent is double pct && drive.UsedBytes is long used && drive.CapacityBytes is long cap && cap > 0)
            {
                parts.Add($"{Fmt(pct)}% full ({Gb(used)}/{Gb(cap)} GB)");
            }
            else if (drive.UsedPercent is double percentOnly)
            {
                parts.Add($"{Fmt(percentOnly)}% full");
            }
            else
            {
                parts.Add("usage unavailable");
            }

            if (slots is { } combined)
            {
                parts.Add(combined.Free.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of "
                    + combined.Total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                    + SlotLabel(drive) + " free");
            }

            units.Add(new UnitScore
            {
                Order = order++,
                Name = name,
                IsReplacementOnly = isReplacementOnly,
                Rationale = name + " — " + string.Join(", ", parts)
                    + (isReplacementOnly ? " (replacement-only)." : "."),
                Dimensions = dims,
            });
        }
    }

    // NVMe → M.2 count; SATA/HDD → combined SATA + bay count; anything else → all storage slots.
    private static (int Free, int Total)? StorageSlots(ExpansionSlotInfo slots, StorageDriveInfo drive)
    {
        // Returning null marks the slot dimension unavailable and makes the drive
        // replacement-only.
        if (!slots.HasData)
        {
            return null;
        }

        // A null connection type becomes an empty string. It matches neither prefix, so the drive
        // falls through to the HDD media check or to all storage categories.
        string conn = drive.ConnectionType ?? string.Empty;
        if (conn.StartsWith("NVMe", StringComparison.OrdinalIgnoreCase))
        {
            return slots.Combine(ExpansionSlotCategory.M2);
        }

        // An HDD is counted against SATA and drive-bay slots even when its connection type says
        // something else, such as USB.
        if (conn.StartsWith("SATA", StringComparison.OrdinalIgnoreCase)
            || drive.MediaType == DiskMediaType.Hdd)
        {
            return slots.Combine(ExpansionSlotCategory.Sata, ExpansionSlotCategory.DriveBay);
        }

        return slots.Combine(ExpansionSlotCategory.M2, ExpansionSlotCategory.Sata, ExpansionSlotCategory.DriveBay);
    }

    /// <summary>
    /// The branches mirror StorageSlots, so the label names the same slot categories that were
    /// counted. A change to one needs the same change to the other.
    /// </summary>
    private static string SlotLabel(StorageDriveInfo drive)
    {
        string conn = drive.ConnectionType ?? string.Empty;
        if (conn.StartsWith("NVMe", StringComparison.OrdinalIgnoreCase))
        {
            return "M.2 slots";
        }

        if (conn.StartsWith("SATA", StringComparison.OrdinalIgnoreCase)
            || drive.MediaType == DiskMediaType.Hdd)
        {
            return "SATA/bay slots";
        }

        return "storage slots";
    }

    private static string DriveName(StorageDriveInfo drive)
    {
        // Drives whose media type is neither HDD nor SSD get no prefix, only their display name.
        string prefix = drive.MediaType == DiskMediaType.Hdd
            ? "HDD "
            : drive.MediaType == DiskMediaType.Ssd
                ? "SSD "
                : string.Empty;
        return prefix + drive.DisplayName;
    }

    private static string RamFormWord(RamInfo ram)
    {
        // Only the first module's form factor names every slot. With no modules, or a blank form
        // factor, the generic word is used.
        if (ram.Modules.Count > 0 && !string.IsNullOrWhiteSpace(ram.Modules[0].FormFactor))
        {
            return ram.Modules[0].FormFactor!;
        }

        return "memory";
    }

    /// <summary>
    /// Bytes are divided by 1024³ and printed with at most one decimal. For example, 17179869184
    /// gives "16" and 1610612736 gives "1.5".
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1024d / 1024d / 1024d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator, whatever the machine's locale.
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A private carrier that holds one unit's scoring inputs and display text until Analyze turns
    /// it into an UpgradeCandidate.
    /// </summary>
    private sealed class UnitScore
    {
        public int Order { get; init; }

        public string Name { get; init; } = string.Empty;

        public bool IsReplacementOnly { get; init; }

        public string Rationale { get; init; } = string.Empty;

        public IReadOnlyList<ScoreDimension> Dimensions { get; init; } = [];
    }
}
