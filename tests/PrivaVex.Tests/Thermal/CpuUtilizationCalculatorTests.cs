using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class CpuUtilizationCalculatorTests
{
    [Theory]
    // 1000 ticks elapsed (kernel 600 of which idle 400, user 400): 600 busy.
    [InlineData(100, 1000, 500, 500, 1600, 900, 60)]
    [InlineData(0, 0, 0, 1000, 1000, 0, 0)]
    [InlineData(0, 0, 0, 0, 500, 500, 100)]
    // No time elapsed, or counters that went backwards, give 0.
    [InlineData(10, 20, 30, 10, 20, 30, 0)]
    [InlineData(500, 1000, 0, 400, 1500, 0, 0)]
    public void Compute_GivesTheBusyShareOfElapsedTime(
        long idle1, long kernel1, long user1, long idle2, long kernel2, long user2, double expected)
    {
        Assert.Equal(expected, CpuUtilizationCalculator.Compute(idle1, kernel1, user1, idle2, kernel2, user2), 6);
    }
}
