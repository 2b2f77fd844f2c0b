namespace PrivaVex.Core.Configuration;

/// <summary>
/// RAM test defaults.
/// </summary>
public sealed class RamOptions
{
    /// <summary>Test buffer size in MB; 0 sizes it from free memory.</summary>
    public int DefaultSizeMb { get; set; }

    /// <summary>Number of passes.</summary>
    public int DefaultPasses { get; set; } = 1;

    /// <summary>Whether test threads run at low priority.</summary>
    public bool LowPriority { get; set; } = true;

    /// <summary>Names of the selected test patterns.</summary>
    public string[] Patterns { get; set; } = ["OwnAddress", "WalkingOnesZeros", "MovingInversions", "RandomBlock"];
}
