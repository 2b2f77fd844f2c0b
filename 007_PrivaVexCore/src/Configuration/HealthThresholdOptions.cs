namespace PrivaVex.Core.Configuration;

/// <summary>
/// SMART limits that lower a healthy disk to caution.
/// </summary>
public sealed class HealthThresholdOptions
{
    /// <summary>Reallocated sector count (attribute 5) at or above which a disk is a caution.</summary>
    public int Reallocated { get; set; } = 1;

    /// <summary>Current pending sector count (attribute 197) at or above which a disk is a caution.</summary>
    public int CurrentPending { get; set; } = 1;

    /// <summary>Offline uncorrectable count (attribute 198) at or above which a disk is a caution.</summary>
    public int Uncorrectable { get; set; } = 1;

    /// <summary>Remaining SSD life in percent at or below which a disk is a caution.</summary>
    public int SsdLifeCaution { get; set; } = 10;
}
