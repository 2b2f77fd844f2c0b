namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// SMART sub-command values written to the feature register of a SMART (0xB0) command; the same
/// values as the <c>Feature*</c> constants of <see cref="AtaTaskFile"/>.
/// </summary>
public static class AtaSmartCommand
{
    /// <summary>SMART READ DATA: read the attribute data block.</summary>
    public const byte ReadData = AtaTaskFile.FeatureReadData;

    /// <summary>SMART READ THRESHOLDS: read the attribute threshold block.</summary>
    public const byte ReadThresholds = AtaTaskFile.FeatureReadThresholds;

    /// <summary>SMART RETURN STATUS: report the threshold-exceeded state in the cylinder registers.</summary>
    public const byte ReturnStatus = AtaTaskFile.FeatureReturnStatus;

    /// <summary>SMART ENABLE OPERATIONS.</summary>
    public const byte Enable = AtaTaskFile.FeatureEnableSmart;
}
