/*
 * Checks that SensorStatistics keeps a running minimum, maximum, average and sample count for each
 * sensor key, skips null and NaN values, can limit the average to a recent time window, and can be
 * cleared.
 */
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class SensorStatisticsTests
{
    private static readonly DateTime Start = new(2026, 5, 14, 12, 0, 0);

    [Fact]
    public void Update_TracksMinimumMaximumAndAverage_IgnoringMissingValues()
    {
        var statistics = new SensorStatistics();
        statistics.Update("WMI|CPU", 50, Start);
        statistics.Update("WMI|CPU", null, Start.AddSeconds(1));
        statistics.Update("WMI|CPU", double.NaN, Start.AddSeconds(2));
        statistics.Update("WMI|CPU", 70, Start.AddSeconds(3));
        statistics.Update("WMI|CPU", 60, Start.AddSeconds(4));
        statistics.Update("SMART|Disk", null, Start);

        // Only 50, 70 and 60 count, giving minimum 50, maximum 70, average 60 and three samples. A
        // key fed only nulls has no entry.
        Assert.Equal(new SensorStatisticsEntry("WMI|CPU", 50, 70, 60, 3), statistics.Get("WMI|CPU"));
        Assert.Null(statistics.Get("SMART|Disk"));
    }

    [Fact]
    public void Average_WithWindow_CoversOnlyRecentSamples()
    {
        var statistics = new SensorStatistics(averagingWindowSeconds: 60);
        statistics.Update("k", 40, Start);
        // Ninety seconds later the first sample is outside the 60-second window, so the average is
        // 50 alone. The minimum, maximum and count still include 40.
        statistics.Update("k", 50, Start.AddSeconds(90));

        Assert.Equal(new SensorStatisticsEntry("k", 40, 50, 50, 2), statistics.Get("k"));
    }

    [Fact]
    public void ResetAll_ForgetsEveryKey()
    {
        var statistics = new SensorStatistics();
        statistics.Update("k", 40, Start);

        statistics.ResetAll();

        Assert.True(statistics.IsEmpty);
        Assert.Null(statistics.Get("k"));
    }
}
