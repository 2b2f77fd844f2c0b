namespace PrivaVex.DeviceDetails.Collectors
{
    /// <summary>Percent per adapter LUID plus the un-attributed total.</summary>
    internal readonly record struct PdhGpuUtilization(
        IReadOnlyDictionary<long, double> PerLuid,
        double TotalPercent);
}
