namespace PrivaVex.DeviceDetails.Collectors
{
    /// <summary>Sum per adapter LUID (percent, or bytes for a memory counter) plus the un-attributed total.</summary>
    internal readonly record struct PdhGpuUtilization(
        IReadOnlyDictionary<long, double> PerLuid,
        double TotalPercent);
}
