namespace PrivaVex.Core.Configuration;

/// <summary>
/// How a clone is verified against its source.
/// </summary>
public enum CloneVerifyMode
{
    /// <summary>No comparison.</summary>
    None,

    /// <summary>The head and tail of each partition are compared.</summary>
    SizeCheck,

    /// <summary>Every written byte is compared.</summary>
    Full
}
