/*
 * Checks the status, score, lifespan percent and reasons that HealthScorer returns for hand-built
 * DiskHealthInput values and threshold options. The rows cover rotational drives (SMART attributes
 * 5, 197 and 198 plus predicted failure), NVMe drives (their SMART log), SATA SSDs recognised from
 * a life attribute alone, and inputs with nothing usable, which give SmartUnavailable and no
 * score.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Models;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Services;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class HealthScorerTests
{
    /// <summary>
    /// Rows two and three differ only in the reallocated limit. Eight reallocated sectors give
    /// Caution against a limit of 1 but stay Good against 10, and the score is 95 in both. A
    /// current value of 30, below the threshold of 36, and a predicted failure each give Critical
    /// 40.
    /// </summary>
    [Theory]
    [InlineData(0L, 0L, 100, 1, false, HealthStatus.Good, 98)]
    [InlineData(8L, 0L, 100, 1, false, HealthStatus.Caution, 95)]
    [InlineData(8L, 0L, 100, 10, false, HealthStatus.Good, 95)]
    [InlineData(0L, 20L, 100, 1, false, HealthStatus.Caution, 68)]
    [InlineData(0L, 0L, 30, 1, false, HealthStatus.Critical, 40)]
    [InlineData(0L, 0L, 100, 1, true, HealthStatus.Critical, 40)]
    public void Score_RotationalDrive_BandsDefectsAndConfiguredThresholds(
        long reallocatedRaw, long pendingRaw, int reallocatedCurrent, int reallocatedLimit, bool predicted, HealthStatus status, int score)
    {
        SmartAttribute[] attributes =
        [
            new(5, "Reallocated Sector Count", reallocatedCurrent, 100, 36, reallocatedRaw),
            new(197, "Current Pending Sector Count", 100, 100, 0, pendingRaw),
            new(198, "Offline Uncorrectable Sector Count", 100, 100, 0, 0),
        ];

        HealthAssessment health = HealthScorer.Score(
            new DiskHealthInput(true, null, false, attributes, null, 10_000, predicted ? true : null, null, 7200),
            new HealthThresholdOptions { Reallocated = reallocatedLimit });

        Assert.Equal((status, (int?)score), (health.Status, health.Score));
        // Lifespan comes from age alone: 10,000 h takes 2 of 10 points.
        Assert.Equal(((int?)98, "heuristic estimate"), (health.LifespanPercent, health.LifespanBasis));
    }

    /// <summary>
    /// Wear of 15 against an SsdLifeCaution of 90 gives Caution 85, while wear of 5 against 10
    /// stays Good 95. A spare of 5 alone drops the drive to Caution 75, and critical warning bit
    /// 0x04 forces Critical 40.
    /// </summary>
    [Theory]
    [InlineData((byte)0, (byte)100, (byte)5, 10, HealthStatus.Good, 95)]
    [InlineData((byte)0, (byte)100, (byte)15, 90, HealthStatus.Caution, 85)]
    [InlineData((byte)0, (byte)5, (byte)5, 10, HealthStatus.Caution, 75)]
    [InlineData((byte)0x04, (byte)100, (byte)5, 10, HealthStatus.Critical, 40)]
    public void Score_NvmeDrive_UsesWearSpareAndCriticalWarning(
        byte criticalWarning, byte spare, byte used, int ssdLifeCaution, HealthStatus status, int score)
    {
        var nvme = new NvmeSmartData(true, criticalWarning, 40, spare, 10, used, 1000, 0, 3);

        HealthAssessment health = HealthScorer.Score(
            new DiskHealthInput(true, null, true, Array.Empty<SmartAttribute>(), nvme, 1000),
            new HealthThresholdOptions { SsdLifeCaution = ssdLifeCaution });

        Assert.Equal((status, (int?)score), (health.Status, health.Score));
        // Lifespan is 100 minus the used percentage in every row, for example 100 - 15 = 85.
        Assert.Equal(100 - used, health.LifespanPercent);
    }

    [Fact]
    public void Score_SataSsdWithoutFlag_LifeAttributeSelectsTheSolidStateModel()
    {
        SmartAttribute[] attributes = [new(0xE7, "SSD Life Left", 97, 97, 10, 0), new(0x09, "Power-On Hours", 99, 99, 0, 500)];

        // The solid-state flag is null, so attribute 0xE7 is what selects the solid-state model.
        // Its current value of 97 becomes both the score and the lifespan.
        HealthAssessment health = HealthScorer.Score(new DiskHealthInput(true, null, null, attributes, null, 500));

        Assert.Equal((HealthStatus.Good, (int?)97, (int?)97), (health.Status, health.Score, health.LifespanPercent));

        // The generic 0xD1, even listed first, never outranks a vendor wear counter such as 0xB1.
        SmartAttribute[] genericFirst = [new(0xD1, "Wear Leveling", 60, 60, 10, 0), new(0xB1, "Wear Range Delta", 97, 97, 10, 0)];
        Assert.Equal(97, HealthScorer.Score(new DiskHealthInput(true, null, null, genericFirst, null, 500)).LifespanPercent);
    }

    [Fact]
    public void Score_NothingToScore_IsSmartUnavailableWithoutNumber()
    {
        // A false first argument comes with a reason string, and that string comes back unchanged
        // as the only reason.
        HealthAssessment unread = HealthScorer.Score(new DiskHealthInput(false, "No SMART over this bridge.", null, Array.Empty<SmartAttribute>(), null, null));
        // Power-On Hours alone is no wear indicator, so readable SMART still yields no score.
        HealthAssessment noIndicator = HealthScorer.Score(new DiskHealthInput(
            true, null, false, [new SmartAttribute(0x09, "Power-On Hours", 99, 99, 0, 500)], null, 500));

        Assert.Equal((HealthStatus.SmartUnavailable, (int?)null), (unread.Status, unread.Score));
        Assert.Equal(["No SMART over this bridge."], unread.Reasons);
        Assert.Equal((HealthStatus.SmartUnavailable, (int?)null), (noIndicator.Status, noIndicator.Score));
        Assert.Equal(["No wear indicator is available on this drive."], noIndicator.Reasons);
    }
}
