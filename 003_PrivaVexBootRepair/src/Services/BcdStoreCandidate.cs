namespace PrivaVex.BootRepair.Services;

/// <summary>A BCD store file found on a locally mounted volume.</summary>
public sealed class BcdStoreCandidate
{
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Set by BcdStoreLocator to "ESP" or "System volume".
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    public string VolumePath { get; init; } = string.Empty;
}
