using System.Threading;
using PrivaVex.Core.Native;
using PrivaVex.Thermal.Services;



namespace PrivaVex.DeviceDetails.Collectors;





/// <summary>
/// Two-sample CPU utilization sampler.
/// </summary>
/// <remarks>
/// <para>
/// The sampler takes two <c>GetSystemTimes</c> readings 200&#x2009;ms apart and
/// hands the raw tick triples to
/// <see cref="CpuUtilizationCalculator.Compute"/>, which produces the percent.
/// </para>
/// <para>
/// <c>Sample()</c> is synchronous and parks the calling thread for roughly
/// 200&#x2009;ms (<see cref="SampleDelayMilliseconds"/>), so it should not be
/// called on the UI thread.
/// </para>
/// </remarks>
internal static class SystemTimesCpuSampler {

    /// <summary>
    /// 200&#x2009;ms two-sample gap.
    /// </summary>
    private const int SampleDelayMilliseconds = 200;





    /// <summary>
    /// Performs one 0..100 CPU-percent sample.
    /// </summary>
    /// <returns>
    /// The computed percent on success, or <c>null</c> when the
    /// <c>GetSystemTimes</c> call fails on either sample.
    /// </returns>
    public static double? Sample() {
        // A failed first read returns at once, without waiting out the delay.
        if (!NativeMethods.TryGetSystemTimes(out long firstIdle, out long firstKernel, out long firstUser)) {
            return null;
        }

        // The percent covers only this 200 ms window, during which the calling thread is blocked.
        System.Threading.Thread.Sleep(SampleDelayMilliseconds);

        // If the second read fails the first sample is discarded; no percent is produced from one
        // reading.
        if (!NativeMethods.TryGetSystemTimes(out long secondIdle, out long secondKernel, out long secondUser)) {
            return null;
        }

        return CpuUtilizationCalculator.Compute(
            firstIdle, firstKernel, firstUser,
            secondIdle, secondKernel, secondUser);
    }


}
