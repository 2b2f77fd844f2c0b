namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// NVMe critical warning flags decoded from SMART/health log page 0x02
/// (Critical Warning byte).
/// </summary>
public static class NvmeCriticalWarning
{
    /// <summary>
    /// Each constant is one bit of the warning byte, from bit 0 to bit 4.
    /// </summary>
    public const byte AvailableSpareBelowThreshold  = 0b_0000_0001;
    public const byte TemperatureThreshold           = 0b_0000_0010;
    public const byte DegradedReliability            = 0b_0000_0100;
    public const byte ReadOnlyMode                   = 0b_0000_1000;
    public const byte VolatileMemoryBackupFailed     = 0b_0001_0000;

    /// <summary>Return whether the given flag is set in the critical warning byte.</summary>
    public static bool IsSet(byte criticalWarning, byte flag) =>
        (criticalWarning & flag) != 0;

    /// <summary>Describe all set flags as localizable-friendly English phrases.</summary>
    public static IReadOnlyList<string> Describe(byte criticalWarning)
    {
        // Flags are listed in bit order. A zero byte gives an empty list, and bits 5 to 7 are
        // never described. For example, 0x05 gives spare below threshold and degraded reliability.
        var list = new List<string>(5);
        if (IsSet(criticalWarning, AvailableSpareBelowThreshold)) list.Add("Available spare below threshold");
        if (IsSet(criticalWarning, TemperatureThreshold))          list.Add("Temperature above or below threshold");
        if (IsSet(criticalWarning, DegradedReliability))           list.Add("Degraded reliability");
        if (IsSet(criticalWarning, ReadOnlyMode))                  list.Add("Read-only mode");
        if (IsSet(criticalWarning, VolatileMemoryBackupFailed))    list.Add("Volatile memory backup failed");
        return list;
    }
}
