namespace PrivaVex.Thermal.Services;

/// <summary>
/// Turns two <c>GetSystemTimes</c> samples (idle, kernel and user times in 100 ns units, kernel
/// time including idle time) into the processor utilization between them.
/// </summary>
public static class CpuUtilizationCalculator
{
    /// <summary>
    /// Returns the busy share of the elapsed processor time, 0 to 100; 0 when no time elapsed.
    /// </summary>
    public static double Compute(
        long firstIdle, long firstKernel, long firstUser,
        long secondIdle, long secondKernel, long secondUser)
    {
        long idle = secondIdle - firstIdle;
        long total = (secondKernel - firstKernel) + (secondUser - firstUser);
        if (total <= 0 || idle < 0)
        {
            return 0;
        }

        return Math.Clamp((total - idle) * 100.0 / total, 0, 100);
    }
}
