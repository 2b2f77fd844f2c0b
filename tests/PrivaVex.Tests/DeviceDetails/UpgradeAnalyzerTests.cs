/*
 * Checks UpgradeAnalyzer.Analyze, which scores the CPU, RAM, GPU and each drive of a
 * DeviceDetailsSnapshot, ranks them by score, bands them and writes a rationale for each. Weights
 * and band limits come from UpgradeAnalysisOptions, and null means defaults. The list is capped
 * and keeps one GPU. When nothing rises above the low band, it falls back to a single muted entry.
 * The Snapshot helper supplies the fixed CPU, RAM and slot layout that all tests but one share.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.DeviceDetails.Analysis;
using PrivaVex.DeviceDetails.Models;
using PrivaVex.DiskHealth.Models;
using Xunit;

namespace PrivaVex.Tests.DeviceDetails;

public sealed class UpgradeAnalyzerTests
{
    private const long Gib = 1024L * 1024 * 1024;

    [Fact]
    public void Analyze_RanksUnitsByScoreAndBandsThem()
    {
        DeviceDetailsSnapshot snapshot = Snapshot(cpuLoad: 90, drives:
        [
            new StorageDriveInfo
            {
                DiskNumber = 0, Model = "Fast 1TB", MediaType = DiskMediaType.Ssd, ConnectionType = "NVMe",
                UsedPercent = 10, UsedBytes = 100 * Gib, CapacityBytes = 1000 * Gib,
            },
        ]);

        // By the worked numbers, the default weights are 50 for utilisation, 30 for capacity
        // headroom and 20 for free slots. The drive score has no capacity term, so its sum is
        // divided by 70, and 500 / 70 is about 7.14.
        IReadOnlyList<UpgradeCandidate> candidates = UpgradeAnalyzer.Analyze(snapshot, new UpgradeAnalysisOptions());

        // CPU 90; RAM (50·50 + 30·75 + 20·50) / 100 = 57.5; SSD (50·10 + 20·0) / 70 ≈ 7.1.
        Assert.Equal(
            [(1, "CPU", UpgradeBand.Strong, true), (2, "RAM", UpgradeBand.Moderate, false), (3, "SSD Fast 1TB", UpgradeBand.Low, true)],
            candidates.Select(c => (c.Rank, c.Name, c.Band, c.IsReplacementOnly)));
        // The SSD is replacement-only while its M.2 group has 0 of 1 free; the CPU is also marked
        // replacement-only.
        Assert.Equal([90d, 57.5d], candidates.Take(2).Select(c => c.Score));
        Assert.EndsWith("→ strongest headroom.", candidates[0].Rationale);
        Assert.Equal("RAM — 50% used (8/16 GB), 2 of 4 DIMM slots free, platform max 64 GB.", candidates[1].Rationale);
        Assert.Equal("SSD Fast 1TB — 10% full (100/1000 GB), 0 of 1 M.2 slots free (replacement-only).", candidates[2].Rationale);
    }

    [Fact]
    public void Analyze_ConfiguredWeightsAndBands_ChangeScoresAndBands()
    {
        var options = new UpgradeAnalysisOptions
        {
            Weights = new UpgradeWeights { Util = 0, Capacity = 100, Slots = 0 },
            Bands = new UpgradeBands { Strong = 95, Moderate = 70 },
        };

        // The limits 95 and 70 put RAM's 75 in Moderate. With utilisation weighted 0, the CPU's
        // 90% load adds nothing, and the empty drive list adds no candidates.
        IReadOnlyList<UpgradeCandidate> candidates = UpgradeAnalyzer.Analyze(Snapshot(cpuLoad: 90, drives: []), options);

        // Only capacity headroom counts: RAM 75 (16 of 64 GB), CPU 0.
        Assert.Equal(
            [("RAM", 75d, UpgradeBand.Moderate), ("CPU", 0d, UpgradeBand.Low)],
            candidates.Select(c => (c.Name, c.Score, c.Band)));
    }

    [Fact]
    public void Analyze_NothingAboveTheLowBand_ReturnsTheNoOpportunityEntry()
    {
        var quiet = new DeviceDetailsSnapshot { Cpu = new CpuInfo { UtilizationPercent = 12 } };

        // A CPU at 12% and a fully empty snapshot both give only the muted no-opportunity entry,
        // ranked "-". Null options fall back to defaults.
        foreach (DeviceDetailsSnapshot snapshot in new[] { quiet, new DeviceDetailsSnapshot() })
        {
            UpgradeCandidate only = Assert.Single(UpgradeAnalyzer.Analyze(snapshot, null));
            Assert.True(only.IsMuted);
            Assert.Equal((UpgradeAnalyzer.NoOpportunityMessage, "-"), (only.Rationale, only.RankText));
        }
    }

    [Fact]
    public void Analyze_KeepsTheBestGpuAndAtMostEightCandidates()
    {
        DeviceDetailsSnapshot snapshot = Snapshot(
            cpuLoad: 50,
            drives: Enumerable.Range(0, 10).Select(i => new StorageDriveInfo
            {
                DiskNumber = i, MediaType = DiskMediaType.Hdd, UsedPercent = 20,
            }).ToList(),
            gpus:
            [
                new GpuInfo { Name = "Small", VramTotalBytes = 4 * Gib, VramUsedBytes = Gib },
                new GpuInfo { Name = "Busy", VramTotalBytes = 4 * Gib, VramUsedBytes = 3 * Gib },
            ]);

        // Ten HDDs plus CPU, RAM and the GPUs give more entries than MaxCandidates, so the list is
        // cut to that size.
        IReadOnlyList<UpgradeCandidate> candidates = UpgradeAnalyzer.Analyze(snapshot, null);

        Assert.Equal(UpgradeAnalyzer.MaxCandidates, candidates.Count);
        UpgradeCandidate gpu = Assert.Single(candidates, c => c.Name.StartsWith("GPU", StringComparison.Ordinal));
        // Busy, with 3 of 4 GiB used, is kept over Small, with 1 of 4. With 1 of 2 PCIe x16 slots
        // free, the GPU is not replacement-only.
        Assert.Equal("GPU Busy", gpu.Name);
        Assert.False(gpu.IsReplacementOnly);
        Assert.Contains("1 of 2 PCIe x16 slots free", gpu.Rationale);
    }

    /// <summary>
    /// RAM is 50% of 16 GiB with a 64 GiB platform maximum and 2 of 4 slots free. The M.2 group is
    /// full, while SATA and PCIe x16 each have one free slot.
    /// </summary>
    private static DeviceDetailsSnapshot Snapshot(double cpuLoad, IReadOnlyList<StorageDriveInfo> drives, IReadOnlyList<GpuInfo>? gpus = null) => new()
    {
        Cpu = new CpuInfo { UtilizationPercent = cpuLoad, Cores = 4, Threads = 8 },
        Ram = new RamInfo
        {
            TotalBytes = 16 * Gib, UsedBytes = 8 * Gib, UsedPercent = 50, PlatformMaxBytes = 64 * Gib,
            SlotTotal = 4, SlotFree = 2, Modules = [new RamModule { FormFactor = "DIMM" }],
        },
        Gpus = gpus ?? [],
        Drives = drives,
        Slots = new ExpansionSlotInfo
        {
            Groups =
            [
                new ExpansionSlotGroup { Category = ExpansionSlotCategory.M2, Total = 1, Free = 0 },
                new ExpansionSlotGroup { Category = ExpansionSlotCategory.Sata, Total = 2, Free = 1 },
                new ExpansionSlotGroup { Category = ExpansionSlotCategory.PcieX16, Total = 2, Free = 1 },
            ],
        },
    };
}
