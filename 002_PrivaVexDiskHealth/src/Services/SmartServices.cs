using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>Result of the ATA identify path.</summary>
public sealed record AtaSmartResult(
    bool Available,
    string? UnavailableReason,
    AtaSmartData? Data,
    AtaSmartSupport SmartSupport = AtaSmartSupport.Unknown,
    double? FallbackTemperatureCelsius = null)
{
    /// <summary>Creates a result holding decoded ATA data.</summary>
    public static AtaSmartResult FromData(AtaSmartData data, AtaSmartSupport smartSupport = AtaSmartSupport.Unknown, double? fallbackTemperatureCelsius = null)
        => new(true, null, data, smartSupport, fallbackTemperatureCelsius);

    /// <summary>Creates a result carrying the reason ATA SMART data is unavailable.</summary>
    public static AtaSmartResult Unavailable(string reason, AtaSmartSupport smartSupport = AtaSmartSupport.Unknown, double? fallbackTemperatureCelsius = null)
        => new(false, reason, null, smartSupport, fallbackTemperatureCelsius);
}

/// <summary>Result of the NVMe path.</summary>
public sealed record NvmeSmartResult(
    bool Available,
    string? UnavailableReason,
    NvmeSmartData? Data,
    double? FallbackTemperatureCelsius)
{
    /// <summary>Creates a result holding decoded NVMe data.</summary>
    public static NvmeSmartResult FromData(NvmeSmartData data)
        => new(true, null, data, null);

    /// <summary>Creates a result carrying the reason NVMe data is unavailable.</summary>
    public static NvmeSmartResult Unavailable(string reason, double? fallbackTemperatureCelsius = null)
        => new(false, reason, null, fallbackTemperatureCelsius);
}

/// <summary>Result of the SCSI path.</summary>
public sealed record ScsiSmartResult(
    bool Available,
    string? UnavailableReason,
    ScsiSmartData? Data)
{
    /// <summary>Creates a result holding decoded SCSI data.</summary>
    public static ScsiSmartResult FromData(ScsiSmartData data)
        => new(true, null, data);

    /// <summary>Creates a result carrying the reason SCSI data is unavailable.</summary>
    public static ScsiSmartResult Unavailable(string reason)
        => new(false, reason, null);
}
